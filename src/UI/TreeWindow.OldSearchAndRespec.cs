using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The tree screen. Nodes are drawn from data as they scroll into view,
    // and links hang off their sources as they enter view.
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        private void TickIndex()
        {
            if (!built || Building) return;
            if (indexTodo == null)
            {
                // A full index needs no snapshot; otherwise the source is copied so later changes
                // to it cannot shift the positions being walked.
                if (Index.Count >= SearchSourceCount) return;
                indexTodo = craftMode
                    ? new List<Node>(CraftSearchSource())
                    : new List<Node>(Tree.Nodes.Values);
                // The index is rebuilt from scratch whenever a new snapshot starts, since its
                // entries are positional against indexTodo.
                Index.Clear();
            }
            var clock = Stopwatch.StartNew();
            var list = Index;
            int begun = list.Count;
            int target = Mathf.Min(indexTodo.Count, begun + IndexPerFrame);
            int k = begun;
            // The k == begun clause always lets one entry in, so the index grows every tick even
            // when the 3 ms budget is already spent; at most IndexPerFrame entries per tick either
            // way.
            while (k < target && (k == begun || clock.Elapsed.TotalMilliseconds < 3))
            {
                list.Add(CraftSearchEntry(indexTodo[k], out var extra) ? extra : Entry(indexTodo[k]));
                k++;
            }
            // Only once the whole snapshot is indexed does indexTodo go null, which is what lets
            // the scan treat the index as complete.
            if (list.Count >= indexTodo.Count) indexTodo = null;
        }

        // Offline copy of the in-game search: same fold, same terms, same scan.
        // Builds its own entries and hits, so the live query/hits/cursor survive.
        // Tests only. Leaves craftMode exactly as it found it.
        internal HashSet<string> SearchProbe(bool craft, string query)
        {
            var found = new HashSet<string>();
            var terms = new System.Collections.Generic.List<string>();
            foreach (var raw in SearchText.FoldForSearch(query ?? "").Split(','))
            {
                // Terms under two characters and repeats are dropped, the same rule RecomputeHits
                // applies.
                var t = raw.Trim(); if (t.Length >= 2 && !terms.Contains(t)) terms.Add(t);
            }
            // No usable term means no hits, and craftMode is never touched.
            if (terms.Count == 0) return found;
            bool was = craftMode;
            craftMode = craft;
            try
            {
                var built = new System.Collections.Generic.List<System.ValueTuple<string, string>>();
                // All entries are built up front, so the scan is told the source is complete and
                // runs until at reaches the end.
                foreach (var node in craft ? (IEnumerable<Node>)CraftTree.SearchNodes.Values : Tree.Nodes.Values)
                    built.Add(Entry(node));
                int at = 0;
                var local = new System.Collections.Generic.List<string>();
                while (at < built.Count) SearchScan.Step(built, terms, ref at, true, built.Count, found, local);
            }
            finally { craftMode = was; hay.Clear(); }
            return found;
        }

        // Fresh index on the next TickIndex. Hits belong to the same sentence,
        // so they are wiped too; the kept query is rescanned on the next tick.
        internal void SearchSourceChanged()
        {
            Index.Clear();
            indexTodo = null;
            // Setting searchDirty rather than recomputing here defers the rescan to the frame
            // boundary in TickSearch.
            searchDirty = true;
        }

        private List<(string, string)> Index
        {
            // The chosen list is cached on first read, so toggling craftMode alone does not switch
            // lists until index is cleared.
            get { return index ?? (index = craftMode ? craftIndex : mainIndex); }
        }

        private void RecomputeHits()
        {
            hits.Clear();
            scanTerms.Clear();
            foreach (var raw in SearchText.FoldForSearch(query).Split(','))
            {
                var t = raw.Trim(); if (t.Length >= 2 && !scanTerms.Contains(t)) scanTerms.Add(t);
            }
            // The scan restarts from the first entry with the freshly folded terms.
            scanAt = 0;
            // An empty or too short query leaves scanning off, so hits stay empty.
            scanning = scanTerms.Count > 0;
            if (craftMode) CraftSearchVisual();
            MarkTilesDirty();
            RefreshLinkStates();
            UpdateSearchVisual();
        }

        // Cheap and frame-boundary only. The scan runs to completion and its
        // result only ever enters hits; a keystroke merely restarts the rescan.
        private void TickSearch()
        {
            // Without a bound model nothing can be drawn, so a running scan is simply stopped.
            if (bound == null) { scanning = false; return; }
            if (searchDirty) { searchDirty = false; RecomputeHits(); }
            TickIndex();
            if (scanning)
            {
                // The scan may only finish once indexTodo is null; before that it waits for the
                // index to catch up.
                bool done = SearchScan.Step(Index, scanTerms, ref scanAt, indexTodo == null, SearchSourceCount, hits, newSearchHits);
                // Hits found in views that already stand get the halo on this frame;
                // painted tiles are not repainted wholesale, as a keystroke typed
                // mid scan would then block the frame
                foreach (var id in newSearchHits)
                    if (views.TryGetValue(id, out var v)) v.Refresh(bound);
                if (craftMode && newSearchHits.Count > 0) CraftSearchVisual();
                // Links and tiles are refreshed once at the end rather than per hit, to keep mid
                // scan frames cheap.
                if (done)
                {
                    scanning = false;
                    RefreshLinkStates();
                    MarkTilesDirty();
                    if (craftMode) CraftSearchVisual();
                }
                UpdateSearchVisual();
            }
        }

        // A tile does not hold its own search matches; they are worked out per
        // frame from the small LIVE hits set, so one that waited until the scan
        // finished would otherwise show as nothing until it happened to repaint
        private void MarkTilesDirty()
        {
            // Only flags are set here; TickPaint does the actual repaint a couple of tiles per
            // frame.
            for (int i = 0; i < tileList.Count; i++) tileList[i].Dirty = true;
        }


        // ---- paths -------------------------------------------------------------

        // A link runs from its source to the destination, through the control
        // point the catalog gave it when there is one, sampled as a quadratic curve.
        private static void LayPath(LinkView lv)
        {
            Vector2 a = lv.A.Pos, b = lv.B.Pos;
            Vector2 c = Tree.CurveOf(lv.A.Id, lv.B.Id);
            // A zero control offset means a straight link with just its two ends.
            if (c == Vector2.zero) { lv.Path = new[] { a, b }; return; }
            // Sample count grows with the square root of the bend: a bend magnitude whose ratio to
            // HeadBgH times MaxZoom is 100 gives 10 segments, clamped to 8..64.
            int n = Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(c.magnitude * MaxZoom / HeadBgH)), 8, 64);
            // The stored curve is an offset from the midpoint, so the control point is the
            // midpoint plus it.
            Vector2 ctl = (a + b) * 0.5f + c;
            var pts = new Vector2[n + 1];
            pts[0] = a;
            for (int i = 1; i <= n; i++)
            {
                float u = i / (float)n, m = 1f - u;
                // Quadratic Bezier; at u = 1 this lands exactly on b, so the last point is the
                // destination.
                pts[i] = m * m * a + 2f * m * u * ctl + u * u * b;
            }
            lv.Path = pts;
        }

        // ---- grouped position --------------------------------------------------

        // The minigame moved the nodes, so put them where it put them and tell
        // everything standing on them. The requester owns the laid out copy and
        // the free link list; our drawn links share the Link objects, which
        // already carry the new curve.
        public static bool NodesMoved(System.Collections.Generic.ICollection<string> ids)
        {
            var self = Instance;
            // Any failure returns false so the requester keeps its old layout and state.
            if (self == null || !self.built || self.Building || ids.Count == 0) return false;
            var dirty = new System.Collections.Generic.HashSet<Tile>();
            foreach (var id in ids)
            {
                // Any id we cannot see means the layout changed under us:
                // let the requester keep the old state
                if (!Tree.Nodes.TryGetValue(id, out var n)) return false;
                if (!self.views.TryGetValue(id, out var v) || v == null) return false;
                var rt = v.transform as RectTransform;
                if (rt == null) return false;
                rt.anchoredPosition = n.Pos;

                var to = self.TileAt(n.Pos);
                // The view is pulled from every tile since its old tile is not tracked; the loss
                // marks those tiles dirty too.
                foreach (var t in self.tileList)
                    if (t.Nodes.Remove(v)) dirty.Add(t);
                to.Nodes.Add(v);
                // Bounds only grow here; a tile a node left keeps its old extent.
                to.Bounds = Grow(to.Bounds, n.Pos);
                dirty.Add(to);
            }
            var moved = new System.Collections.Generic.HashSet<string>(ids, StringComparer.Ordinal);
            foreach (var lv in self.links)
            {
                if (moved.Contains(lv.A.Id) || moved.Contains(lv.B.Id))
                {
                    LayPath(lv);
                    // Only the tile under the link midpoint is marked, the same spot a link is
                    // filed under.
                    dirty.Add(self.TileAt((lv.A.Pos + lv.B.Pos) * 0.5f));
                }
            }
            foreach (var t in dirty)
            {
                t.Dirty = true;
                if (t.Body != null) t.Body.SetVerticesDirty();
                if (t.Halo != null) t.Halo.SetVerticesDirty();
            }
            // Culling and visibility are recomputed next frame since positions and tile contents
            // changed.
            self.cullDirty = true;
            self.visibleDirty = true;
            return true;
        }

        private void PaintTile(Tile t)
        {
            // Cleared first, so a missing bound model still drops the tile from the paint queue.
            t.Dirty = false;
            if (bound == null) return;
            for (int i = 0; i < t.Nodes.Count; i++) t.Nodes[i].Refresh(bound);
            if (t.Body != null) t.Body.SetVerticesDirty();
            if (t.Halo != null) t.Halo.SetVerticesDirty();
        }

        // Rebinds and meshes dirty tiles that stand on screen, two a frame at most.
        private void TickPaint()
        {
            // A scan under way means new hits may not have reached all of their
            // tiles; painting now would spend this frame's budget twice over
            if (bound == null || scanning) return;
            for (int done = 0, i = 0; i < tileList.Count && done < 2; i++)
            {
                var t = tileList[i];
                if (!t.Dirty || !t.On) continue;
                PaintTile(t);
                done++;
            }
        }

        // A link wears a state: taken once both its ends hold, half once one end
        // holds, plus phantom, surplus, debug, refund and dim marks.
        private void RefreshLinkStates()
        {
            if (bound == null) return;
            foreach (var lv in links)
            {
                // A node waiting for confirmation counts as not held, so its links stay unlit
                // until confirmed.
                bool ha = HeldAfterPending(lv.A.Id) && !IsConfirmWaiting(lv.A.Id);
                bool hb = HeldAfterPending(lv.B.Id) && !IsConfirmWaiting(lv.B.Id);
                lv.Taken = ha && hb;
                lv.Half = !lv.Taken && (ha || hb);
                lv.Phantom = !lv.Taken && IsPhantom(lv.A.Id) && IsPhantom(lv.B.Id);
                // Drop needs both ends surplus; one surplus end leaves the link normal.
                lv.Drop = lv.Taken && IsSurplus(lv.A.Id) && IsSurplus(lv.B.Id);
                lv.Debug = lv.Taken && (bound.DebugNodes.Contains(lv.A.Id) || bound.DebugNodes.Contains(lv.B.Id));
                // Refund marks links between two allocated nodes where at least one end is marked.
                lv.Refund = bound.IsAllocated(lv.A.Id) && bound.IsAllocated(lv.B.Id)
                         && (IsMarked(lv.A.Id) || IsMarked(lv.B.Id));
                // Under jewel focus a link dims unless both ends are focus hits, ignoring the
                // normal search policy.
                lv.Dim = jewelFocus ? !IsHit(lv.A.Id) || !IsHit(lv.B.Id)
                    : SearchVisualPolicy.DimLink(
                    Searching, IsHit(lv.A.Id), IsHit(lv.B.Id), ha, hb,
                    IsMarked(lv.A.Id) && bound.IsAllocated(lv.B.Id), IsMarked(lv.B.Id) && bound.IsAllocated(lv.A.Id));
            }
        }

        public bool JewelFocus { get { return jewelFocus; } }

        /// <summary>
        /// Matches the two-character minimum for terms, so one letter does not count as searching.
        /// </summary>
        public bool Searching { get { return query.Length >= 2 || jewelFocus; } }
        public bool IsHit(string id) { return jewelFocus ? focusHits.Contains(id) : hits.Contains(id); }

        private TextMeshProUGUI PlateText(string name, string text, float cx, float cy, float w, float size, Color c, bool title)
        {
            var t = UiKit.Text(respecPanel.transform, name, text, size, c,
                TextAlignmentOptions.Center, title);
            var rt = t.rectTransform;
            // cy is measured from the top, so it is flipped into Unity's bottom-up anchor.
            var anchor = new Vector2(cx, 1f - cy);
            rt.anchorMax = anchor;
            rt.anchorMin = anchor;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(S(CurW) * w, size * MaxZoom);
            return t;
        }

        private void PlateHalf(string name, float x0, float x1, Progress.RespecPay pay)
        {
            bool coin = pay == Progress.RespecPay.Coins;
            var plate = UiKit.Image(respecPanel.transform, name, RefinedUI.Row("normal"),
                Color.white, Image.Type.Sliced);
            plate.preserveAspect = false;
            plate.raycastTarget = true;
            plate.rectTransform.anchorMin = new Vector2(x0, 0f);
            plate.rectTransform.anchorMax = new Vector2(x1, 1f);
            plate.rectTransform.offsetMin = new Vector2(8f, 8f);
            plate.rectTransform.offsetMax = new Vector2(-8f, -64f);

            // The icon hugs the left rim and the label takes the rest
            UiKit.Rect(UiKit.Image(plate.transform, "CurrencyIcon",
                UiKit.Icon(coin ? "item:Coins" : "item:GreydwarfEye"), Color.white, Image.Type.Simple).gameObject,
                new Vector2(0f, 0.5f), new Vector2(26, 0), new Vector2(30, 30));
            var txt = UiKit.Text(plate.transform, "Currency",
                coin ? L.Id("ui.tree.gold", "Gold") : L.Id("ui.tree.greydwarf-eye", "Greydwarf eye"), 15f, RowTitleC,
                TextAlignmentOptions.Left, head: false);
            UiKit.Stretch(txt.gameObject, 50f, 27f, 4f, 4f);
            txt.enableAutoSizing = true; txt.fontSizeMin = 12f; txt.fontSizeMax = 15f;
            txt.textWrappingMode = TextWrappingModes.NoWrap;

            var mark = UiKit.Image(plate.transform, "Selected", UiKit.DiamondRing,
                RefinedUI.Gold, Image.Type.Simple);
            UiKit.Rect(mark.gameObject, new Vector2(1f, 0.5f), new Vector2(-15, 0), new Vector2(16, 16));

            if (coin) { payCoinButton = plate; payCoinText = txt; payCoinMark = mark; }
            else { payEyeButton = plate; payEyeText = txt; payEyeMark = mark; }

            var btn = plate.gameObject.AddComponent<Button>();
            btn.targetGraphic = plate;
            btn.transition = Selectable.Transition.ColorTint;
            var cb = btn.colors;
            cb.highlightedColor = new Color(1f, 0.96f, 0.86f);
            cb.pressedColor = new Color(0.7f, 0.7f, 0.65f);
            cb.fadeDuration = HeadBgY;
            btn.colors = cb;
            btn.onClick.AddListener(() =>
            {
                // The pick sound plays only when the choice actually changes, though the refresh
                // always runs.
                if (Progress.PayWith != pay) Sfx.Pick();
                Progress.PayWith = pay;
                RefreshPayChoice();
                Refresh();
            });
        }

        // The pick is one of the buttons above, not a word in the caption
        private void BuildPayStrip(Transform parent, float bottom)
        {
            payStrip = UiKit.Go("PayStrip", parent);
            UiKit.Rect(payStrip, new Vector2(0.5f, 0f), new Vector2(0, bottom), new Vector2(300, 30),
                new Vector2(0.5f, 0f));
            var note = UiKit.Text(payStrip.transform, "Caption",
                L.Id("ui.tree.refund-pay-with", "Refund with"), 13f, RefinedUI.Muted, TextAlignmentOptions.Left,
                head: false);
            UiKit.Rect(note.gameObject, new Vector2(0f, 0.5f), new Vector2(0, 0), new Vector2(PlaqueDesignH, 30),
                new Vector2(0f, 0.5f));
            note.enableAutoSizing = true; note.fontSizeMin = 10f; note.fontSizeMax = 13f;
            note.textWrappingMode = TextWrappingModes.NoWrap;
            payStripCoin = StripPick(true, 78f, out payStripCoinText);
            payStripEye = StripPick(false, 192f, out payStripEyeText);
        }

        // The refund plaques wear the real trade prices, once a refund is open
        private void RefreshPayStrip()
        {
            if (payStrip == null) return;
            // The strip shows only outside refund mode and only when refunds cost something.
            bool open = !respec && !Plugin.RespecFree.Value;
            if (payStrip.activeSelf != open) payStrip.SetActive(open);
            if (!open) return;
            bool eyes = Progress.PayWith == Progress.RespecPay.Eyes;
            string fmt = L.Id("ui.tree.refund-per-point", "{0} / point");
            payStripCoinText.text = string.Format(fmt, Progress.PointCost);
            // One eye buys one point, while coins cost Progress.PointCost each.
            payStripEyeText.text = string.Format(fmt, 1);
            payStripCoin.sprite = RefinedUI.Row(eyes ? "normal" : "selected");
            payStripEye.sprite = RefinedUI.Row(eyes ? "selected" : "normal");
            payStripCoinText.color = eyes ? RowTitleC : RowTitleOnC;
            payStripEyeText.color = eyes ? RowTitleOnC : RowTitleC;
        }

        private void RefreshPayChoice()
        {
            RefreshPayStrip();
            // The plaque buttons exist only once the plate is built; the strip is refreshed
            // regardless.
            if (payPlate == null) return;
            bool eyes = Progress.PayWith == Progress.RespecPay.Eyes;
            if (payCoinMark != null) payCoinMark.gameObject.SetActive(!eyes);
            if (payEyeMark != null) payEyeMark.gameObject.SetActive(eyes);
            if (payCoinButton != null) payCoinButton.sprite = RefinedUI.Row(eyes ? "normal" : "selected");
            if (payEyeButton != null) payEyeButton.sprite = RefinedUI.Row(eyes ? "selected" : "normal");
            if (payCoinText != null) payCoinText.color = eyes ? RowTitleC : RowTitleOnC;
            if (payEyeText != null) payEyeText.color = eyes ? RowTitleOnC : RowTitleC;
        }

        // In respec mode every held node can be marked; the banner is replaced by the
        // cost/reimbursement plaque, and marking adds to respecSel, which shows a halo.
        private void ToggleRespec()
        {
            respec = !respec;
            // Both entering and leaving clear the marks, so no selection carries across modes.
            refundSel.Clear();
            refundOpt.Clear();
            respecPanel.SetActive(respec);
            resetAllBtn.gameObject.SetActive(respec);
            RefreshPayStrip();
            var lbl = respecBtn.GetComponentInChildren<TextMeshProUGUI>();
            if (lbl) lbl.text = respec
                ? L.Id("ui.tree.leave-refund-mode", "Leave refund mode")
                : L.Id("ui.tree.refund-points", "Refund points");
            Model.Changed();
        }

        // Mark every refundable node and hanging extension, ready to check the
        // grand total before committing (the Reset all plaque)
        private void MarkAllRefunds()
        {
            if (bound == null || !respec) return;
            var model = Model;
            // Notes placed since the last commit are simply dropped
            foreach (var id in new System.Collections.Generic.List<string>(pendingAdd))
                model.Queued(id, false);
            pendingAdd.Clear();
            pendingChoice.Clear();
            refundSel.Clear();
            refundOpt.Clear();
            switchOpt.Clear();
            CraftClearPendingAreas();
            foreach (var id in model.Refundable) refundSel.Add(id);
            // The sound plays only when something was actually marked.
            if (refundSel.Count > 0) Sfx.Unpick();
            model.Changed();
        }

        // Leave refund mode from the Cancel button; drop the drafted points
        // as well when any are queued
        private void CancelRespec()
        {
            CancelPending();
            if (respec) ToggleRespec();
        }

        public bool RespecMode { get { return respec; } }
        public bool IsMarked(string id) { return refundSel.Contains(id); }

        public void ToggleRefund(Node n)
        {
            var model = Model;
            // Only held, non-anchor nodes can be refunded.
            if (bound == null || n == null || !model.IsHeld(n.Id) || model.IsAnchor(n.Id)) return;
            switchOpt.Remove(n.Id);
            // First tap: sell only the upgrade. The second tap on the now
            // green base refunds both opts and the base with the wake.
            if (TwoStepNode(n) && OptBought(n.Id) && !refundSel.Contains(n.Id) && refundOpt.Add(n.Id))
            {
                Sfx.Unpick(); model.Changed();
                return;
            }
            refundOpt.Remove(n.Id);
            if (refundSel.Remove(n.Id))
            {
                // Walk back along the held links toward the wake: everything between
                // is off the path once this node goes, so it goes in the same touch
                foreach (var p in PathBack(n.Id)) refundSel.Remove(p);
                foreach (var o in model.Hanging(refundSel)) refundSel.Add(o);
                Sfx.Pick();
            }
            else
            {
                // Marking a node can free children that reach the wake only through it;
                // they go along, as the respec already implies nothing for them
                var with = new HashSet<string>(refundSel) { n.Id };
                var orphans = model.Hanging(with);
                refundSel.Add(n.Id);
                foreach (var o in orphans) refundSel.Add(o);
                if (orphans.Count > 0) Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    string.Format(L.Id("ui.tree.marked-along-with-it-nodes", "Marked along with it: {0} nodes"), orphans.Count));
                Sfx.Unpick();
            }
            // Reverting almost everything can strand a note on its own; put it back
            // to spendable rather than leave it broken until the next commit
            model.DropOrphanPending();
            model.Changed();
        }

        private void CancelRespecKeepMode()
        {
            refundSel.Clear();
            refundOpt.Clear();
            Refresh();
        }

        // Chain of held links from start back to the wake (breadth first).
        // Empty when the wake is not reachable that way.
        private List<string> PathBack(string start)
        {
            var model = Model;
            // A null predecessor marks the start, ending the walk back below.
            var prev = new Dictionary<string, string> { [start] = null };
            var q = new Queue<string>();
            q.Enqueue(start);
            string end = null;
            while (q.Count > 0 && end == null)
            {
                string id = q.Dequeue();
                if (!Tree.Nodes.TryGetValue(id, out var node) || node == null) continue;
                foreach (var lk in Tree.Around(node))
                {
                    if (prev.ContainsKey(lk)) continue;
                    if (!model.IsHeld(lk)) continue;
                    prev[lk] = id;
                    // The first held neighbour not marked for refund is where the chain
                    // reconnects; the search stops there.
                    if (!refundSel.Contains(lk)) { end = lk; break; }
                    q.Enqueue(lk);
                }
            }
            var path = new List<string>();
            if (end == null) return path;
            string cur = prev[end];
            // The end node itself is left out; the path holds start and the marked nodes between.
            while (cur != null) { path.Add(cur); cur = prev[cur]; }
            return path;
        }

        // ---- arrows ---------------------------------------------------------


        private void RefreshArrows(bool force = false)
        {
            var key = ArrowKey();
            // An unchanged key only re-places the existing arrows, avoiding rebuilding them each
            // frame.
            if (!force && key == arrowsFor) { PlaceArrows(); return; }
            arrowsFor = key;
            foreach (var (rt, _, id) in arrows)
            {
                if (rt != null) Destroy(rt.gameObject);
                // Glows lit by old arrows are cleared before the new set is chosen.
                if (id != null && views.TryGetValue(id, out var nv) && nv.Glow != null)
                    nv.Glow.color = Color.clear;
            }
            arrows.Clear();
            if (bound == null || content == null) return;
            // A preview without a chosen path shows arrows for the previewed gate, even over
            // allocated doors.
            bool geprobt = TreePaths.Chosen == null && TreePaths.Preview != null;
            // Full gates hide all but jewel gates.
            bool voll = !geprobt && bound.GatesTaken >= bound.GateLimit;
            var jewels = bound.JewelGates;
            if (voll && jewels.Count == 0) return;
            var pick = new List<Node>();
            foreach (var g in Tree.Gates)
            {
                if (!Tree.Nodes.TryGetValue(g, out var gn)) continue;
                bool juwel = jewels.Contains(g);
                if (voll && !juwel) continue;
                if (!juwel)
                {
                    if (geprobt ? TreePaths.GateOf(TreePaths.Preview) != g : !TreePaths.ArrowAt(bound, g)) continue;
                }
                if (Tree.FreeGates)
                {
                    // Unopened gates offer their doors, forwards and sideways alike
                    if (!bound.GateStarted(g) || geprobt)
                        foreach (var lk in gn.Links)
                        {
                            // The root link is never offered as a door.
                            if (lk == "root" || (bound.IsAllocated(lk) && !geprobt)) continue;
                            if (Tree.Nodes.TryGetValue(lk, out Node l)) pick.Add(l);
                        }
                }
                else
                {
                    // Jewel firsts lit up anyway, so the arrow still points the way when
                    // no path had room for them and they waited in line
                    if (!bound.IsAllocated(g)) pick.Add(gn);
                }
            }
            foreach (var n in pick)
            {
                var img = UiKit.Image(content, "StartArrow_" + n.Id, UiKit.Arrow, Color.white, Image.Type.Simple);
                img.raycastTarget = false;
                var rt = UiKit.Rect(img.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48, 66));
                // Arrows stand 82 units above their node so they do not cover it.
                var pos = n.Pos + new Vector2(0f, 82f);
                rt.anchoredPosition = pos;
                rt.SetAsLastSibling();
                arrows.Add((rt, pos, n.Id));
            }
            PlaceArrows();
        }

        private string ArrowKey()
        {
            if (bound == null || content == null) return "none";
            // The key must change whenever RefreshArrows would pick different arrows; these
            // branches mirror its rules.
            if (TreePaths.Chosen == null && TreePaths.Preview != null)
                return "preview:" + TreePaths.Preview.Key;
            var jewels = bound.JewelGates;
            // Server-shown arrows never survive a full socket, but jewel
            // firsts are places to go regardless of the limit
            bool full = bound.GatesTaken >= bound.GateLimit;
            if (full && jewels.Count == 0) return "full";
            arrowKey.Clear();
            arrowKey.Append(TreePaths.Shown?.Key).Append(full ? "|full|" : "|");
            foreach (var g in Tree.Gates)
            {
                if (!Tree.Nodes.TryGetValue(g, out Node gn)) continue;
                bool juwel = jewels.Contains(g);
                if (full && !juwel) continue;
                if (!juwel && !TreePaths.ArrowAt(bound, g)) continue;
                if (Tree.FreeGates)
                {
                    if (!bound.GateStarted(g))
                        foreach (var lk in gn.Links) if (lk != "root" && !bound.IsAllocated(lk)) arrowKey.Append(lk).Append(',');
                }
                else if (!bound.IsAllocated(g)) arrowKey.Append(g).Append(',');
            }
            return arrowKey.ToString();
        }

        // The class plaque takes the top side of the screen instead (DockPlaques),
        // but only while the class layer is open outside craft mode
        private void PlacePlaque()
        {
            if (plaque == null) return;
            DockPlaques(classLayer != null && !craftMode);
            if (plaquesDocked) return;
            // Zoom is floored at 0.001 to avoid dividing by zero; at zoom 0.6 the scale is 1, and
            // zooming out raises it up to 5.
            float scale = Mathf.Clamp(Mathf.Sqrt(0.6f / Mathf.Max(0.001f, zoom)), PlaqueMinScale, 5f);
            plaque.localScale = Vector3.one * scale;
            // Shifts the plaque down by half its added height so its top edge stays put as it
            // scales.
            plaque.anchoredPosition = new Vector2(0f, PlaqueY - plaque.sizeDelta.y * 0.5f * (scale - 1f));
        }

        private void PlaceArrows()
        {
            if (arrows.Count == 0) return;
            float scale = Mathf.Clamp(1f / Mathf.Max(0.01f, zoom), ArrowMinScale, ArrowMaxScale);
            // s swings 0..1 at 3.6 radians a second, driving both the bob and the glow alpha.
            float s = (Mathf.Sin(Time.unscaledTime * 3.6f) + 1f) * 0.5f;
            float alpha = FlashRest + PlaqueMinScale * s;
            // Bob spans plus or minus 9 units, scaled with the arrows so it reads the same at
            // every zoom.
            float bob = (s * 2f - 1f) * 9f * scale;
            for (int i = 0; i < arrows.Count; i++)
            {
                var (rt, baseAt, id) = arrows[i];
                if (rt != null)
                {
                    rt.localScale = Vector3.one * scale;
                    // The 34 unit lift per extra scale keeps a grown arrow from overlapping its
                    // node.
                    rt.anchoredPosition = baseAt + new Vector2(0f, bob + 34f * (scale - 1f));
                }
                if (id != null && views.TryGetValue(id, out var nv) && nv.Glow != null)
                    nv.Glow.color = new Color(StartGlow.r, StartGlow.g, StartGlow.b, alpha);
            }
        }

        public string Diag()
        {
            // Runtime view of the tile system: instantiated nodes and links,
            // tile count, how many tiles stand on screen, the search index,
            // and the wake-up queue.
            return "дерево: узлов " + views.Count + ", связей " + links.Count +
                ", тайлов " + tileList.Count + " (видно " + CountOn() + "), " +
                "индекс поиска " + Index.Count + ", очередь тайлов " + toWake.Count;
        }

        private int CountOn() { int n = 0; for (int i = 0; i < tileList.Count; i++) if (tileList[i].On) n++; return n; }

        // Re-applies the build colors to the plaques that read them directly,
        // then refreshes the whole screen
        public void RepaintBuildColors()
        {
            if (phantomText != null) phantomText.color = TreeStyle.PhantomRing;
            // The eye takes the phantom color only while phantomDiff is set.
            if (phantomEye != null && phantomDiff) phantomEye.color = TreeStyle.PhantomRing;
            Refresh();
        }
    }

}
