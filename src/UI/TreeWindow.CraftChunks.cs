/*
 * Drives the crafting tree's fog areas, guide arrows, sketched link strokes, fog corridors, search
 * data and node restyling, all through fields shared across this partial class. Area clicks go
 * through DispelChunk, which either toggles a pending area against the point budget or, with all
 * deeds on, opens the area and reveals its fog at once. Taking or dropping a node queues strokes
 * that TickCraftStrokes animates each frame, and, in path mode 0, OpenAround and CloseAround add
 * or remove corridor shapes, with craftShapeLink recording which link each shape belongs to.
 * RefreshCraftArrows rebuilds the arrow set only when its signature changes, and PlaceCraftArrows
 * repositions the arrows every frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI {
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost {
        /// <summary>
        /// Syncs the fog with saved progress: each closed chunk the player has already opened is
        /// revealed, either at once (instant) or through the fog's animated SetOpen;
        /// future-profession chunks stay covered.
        /// </summary>
        internal void OpenEarnedChunks(bool instant) {
            var player = Player.m_localPlayer;
            if (craftFog == null || player == null) return;
            var p = Craft;
            for (int i = 0; i < CraftTree.Chunks.Count; i++) {
                if (craftFog.IsOpen(i)) continue;
                var ch = CraftTree.Chunks[i];
                if (!FutureProfession(ch) && p != null && p.IsOpened(ch.Id))
                    if (instant) craftFog.OpenInstant(i);
                    else craftFog.SetOpen(i, true);
            }
        }
        /// <summary>
        /// Returns true when the click changed state. Without all deeds, a click toggles the area
        /// in pendingAreas: a second click refunds it with no point check, while a new reservation
        /// needs at least 3 points, so with 2 points left it only shows the cost message. With all
        /// deeds on, a ready area is opened and revealed directly.
        /// </summary>
        internal bool DispelChunk(int i, Vector2 from) {
            if (i < 0 || i >= CraftTree.Chunks.Count || Craft == null) return false;
            var ch = CraftTree.Chunks[i];
            if (FutureProfession(ch) || Craft.IsOpened(ch.Id)) return false;
            if (!DebugAllDeeds) {
                if (pendingAreas.Remove(ch.Id)) {
                    Sfx.Unpick();
                    RefreshCraftState();
                    RefreshConfirmBar();
                    CraftTipHide();
                    return true;
                }
                if (CraftPointsLeft < 3) {
                    // The message is wrapped in try/catch so a HUD failure cannot block the return
                    // that follows.
                    try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.craft.area-cost", "Opening an area costs {0} craft points"), 3), 0, null, false); } catch { }
                    return false;
                }
                pendingAreas.Add(ch.Id);
                Sfx.Pick();
                RefreshCraftState();
                RefreshConfirmBar();
                CraftTipHide();
                return true;
            }
            // Only the all-deeds path reaches this point, and it still requires the chunk to be
            // ready.
            if (!ChunkReady(i)) return false;
            string id = CraftTree.Chunks[i].Id;
            if (Craft == null || (!DebugAllDeeds && !Craft.AreaReady(id))) return false;
            Craft.Open(id);
            // Open may leave the area closed, so the result is re-checked before the fog is
            // touched.
            if (!Craft.IsOpened(id)) return false;
            // Clearing chunkEarned forces readiness to be recomputed after the area opens.
            chunkEarned.Clear();
            CraftSetChunk(i, true, from);
            CraftTipHide();
            return true;
        }
        /// <summary>
        /// Rebuilds craftTaken, its corridors and its strokes from the saved Taken list, skipping
        /// ids missing from the tree and anchor nodes; corridors are built only while paths clear
        /// fog (mode 0).
        /// </summary>
        private void RestoreCraftTaken() {
            var p = Craft;
            if (p == null) return;
            foreach (var id in p.Taken) {
                if (!CraftTree.Nodes.TryGetValue(id, out var n) || IsAnchor(n)) continue;
                craftTaken.Add(id);
                if (CraftPathMode == 0 && Sketched(n)) craftCorridors[id] = OpenAround(n);
                CraftStrokes(n, true);
            }
        }
        /// <summary>
        /// Builds one arrow: a 48x66 root with a larger soft glow as its first child, so the glow
        /// draws beneath the arrow, then the arrow sprite with an outline and a drop shadow.
        /// Raycasts are off so arrows never catch clicks meant for nodes.
        /// </summary>
        private RectTransform CraftGuideArrow(string name) {
            var root = UiKit.Rect(UiKit.Go(name, craftArrowLayer), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48f, 66f));
            var glow = UiKit.Image(root, "Glow", UiKit.SoftGlow, new Color(0.30f, HelpScale, 1f, 0.22f));
            UiKit.Rect(glow.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(78f, 94f));
            glow.raycastTarget = false;
            var arrow = UiKit.Image(root, "Arrow", UiKit.Arrow, Color.white);
            UiKit.Stretch(arrow.gameObject, 0f, 0f, 0f, 0f);
            arrow.raycastTarget = false;
            var outline = arrow.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.015f, 0.020f, 0.025f, 0.95f);
            outline.effectDistance = new Vector2(TreeOverflow, TreeOverflow);
            outline.useGraphicAlpha = true;
            var shadow = arrow.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.65f);
            shadow.effectDistance = new Vector2(2.5f, -3f);
            shadow.useGraphicAlpha = true;
            return root;
        }
        /// <summary>
        /// Start arrows appear only while points remain: for each entry node whose neighbours are
        /// not yet taken, every available neighbour gets an arrow. Area arrows mark every ready
        /// chunk unless fog is disabled.
        /// </summary>
        private void RefreshCraftArrows() {
            var wanted = new List<CraftTree.CNode>();
            if (craftArrowLayer != null && CraftPointsLeft > 0)
                foreach (var n in CraftTree.Nodes.Values) {
                    if (!n.Entry || !craftAdj.TryGetValue(n.Id, out var nb)) continue;
                    bool reachable = false;
                    foreach (var nid in nb) if (craftTaken.Contains(nid)) { reachable = true; break; }
                    if (reachable) continue;
                    foreach (var nid in nb) {
                        var c = CraftTree.Nodes[nid];
                        if (CraftAvailable(c)) wanted.Add(c);
                    }
                }
            var wantedAreas = new List<int>();
            if (craftArrowLayer != null && !CraftProgress.NoFog)
                for (int i = 0; i < CraftTree.Chunks.Count; i++)
                    if (ChunkReady(i)) wantedAreas.Add(i);
            // A signature such as "a,b,area:X," lets an unchanged set skip the rebuild entirely.
            var sb = new StringBuilder();
            foreach (var n in wanted) sb.Append(n.Id).Append(',');
            foreach (int i in wantedAreas) sb.Append("area:").Append(CraftTree.Chunks[i].Id).Append(',');
            if (sb.ToString() == craftArrowsFor) return;
            craftArrowsFor = sb.ToString();
            var want = new HashSet<string>(wanted.Select(n => n.Id));
            foreach (var i in wantedAreas) want.Add("area:" + CraftTree.Chunks[i].Id);
            // Stale arrows are removed back to front so RemoveAt keeps the remaining indices
            // valid, and their node is force-restyled to drop the flashing glow.
            for (int i = craftArrows.Count - 1; i >= 0; i--) {
                var (root, _, key) = craftArrows[i];
                if (want.Contains(key)) continue;
                if (root != null) Destroy(root.gameObject);
                if (craftViews.TryGetValue(key, out var cv)) RestyleCraft(cv, true);
                craftArrows.RemoveAt(i);
            }
            var have = new HashSet<string>(craftArrows.Select(a => a.Item3));
            foreach (var n in wanted) if (!have.Contains(n.Id)) {
                var go = CraftGuideArrow("StartArrow_" + n.Id);
                // Start arrows sit above the node: half its drawn size plus 50 units.
                var pos = n.Pos + new Vector2(0f, TreeStyle.Size(n.Size) * 0.5f + 50f);
                go.anchoredPosition = pos;
                craftArrows.Add((go, pos, n.Id));
            }
            foreach (int i in wantedAreas) {
                string key = "area:" + CraftTree.Chunks[i].Id;
                if (have.Contains(key)) continue;
                var go = CraftGuideArrow("RevealArrow_" + i);
                // Area arrows store the badge position 100 units higher; PlaceCraftArrows
                // subtracts those 100 units to recover the badge point.
                craftArrows.Add((go, craftFog.BadgeAt(i) + new Vector2(0f, 100f), key));
            }
            PlaceCraftArrows();
        }
        /// <summary>
        /// Runs each frame. Arrow scale is 1/zoom clamped to the arrow limits, so arrows keep a
        /// steady on-screen size. flash cycles 0..1 at 3.6 rad/s, and offset bobs the arrow by up
        /// to ±9 units times scale; at flash 1 the offset is +9*scale.
        /// </summary>
        private void PlaceCraftArrows() {
            if (craftArrows.Count == 0) return;
            float scale = Mathf.Clamp(1f / Mathf.Max(0.01f, zoom), ArrowMinScale, ArrowMaxScale);
            float flash = (Mathf.Sin(Time.unscaledTime * 3.6f) + 1f) * 0.5f;
            float offset = (flash * 2f - 1f) * 9f * scale;
            foreach (var (go, pos, key) in craftArrows) {
                if (go != null) {
                    go.localScale = Vector3.one * scale;
                    // For scales above 1, the arrow is raised by 34 units per unit of extra scale.
                    var outside = pos + new Vector2(0f, offset + 34f * (scale - 1f));
                    if (key.StartsWith("area:", StringComparison.Ordinal)) {
                        var worldPos = pos - new Vector2(0f, 100f);
                        // CraftRevealGuide.Place uses the visible world rect, the badge point, the
                        // bobbing spot and a 48-pixel margin converted to world units. It returns
                        // a position and angle, plus an Edge flag that adds a 4% pulse.
                        var placement = CraftRevealGuide.Place(VisibleWorld(), worldPos, outside, 48f / Mathf.Max(0.01f, zoom));
                        go.localScale = Vector3.one * (scale * (placement.Edge ? 1f + 0.04f * flash : 1f));
                        go.anchoredPosition = placement.Position;
                        go.localRotation = Quaternion.Euler(0f, 0f, placement.Angle);
                    } else {
                        go.anchoredPosition = outside;
                        go.localRotation = Quaternion.identity;
                    }
                }
                // Nodes that carry a start arrow also pulse their glow alpha in step with the
                // arrow.
                if (craftViews.TryGetValue(key, out var v) && v.Glow != null && v.Go.activeSelf) {
                    v.Glow.color = new Color(StartGlow.r, StartGlow.g, StartGlow.b, FlashRest + PlaqueMinScale * flash);
                }
            }
        }
        /// <summary>
        /// For every link between n and a held node that is sketched or a start node, queues a
        /// stroke that fades in when taking and out when dropping. An earlier stroke on the same
        /// link is replaced, so a quick re-click restarts the animation instead of stacking
        /// strokes.
        /// </summary>
        private void CraftStrokes(CraftTree.CNode n, bool take) {
            if (craftSketch == null || !Sketched(n)) return;
            foreach (var link in CraftTree.Links) {
                string other = link.Key == n.Id ? link.Value : link.Value == n.Id ? link.Key : null;
                if (other == null || !CraftHeld(other)) continue;
                var o = CraftTree.Nodes[other];
                if (!Sketched(o) && !IsStart(o)) continue;
                // The key keeps the link's stored orientation, so both ends of a link map to the
                // same stroke.
                string key = link.Key + "|" + link.Value;
                craftStrokes.RemoveAll(x => x.Key == key);
                craftStrokes.Add(new CraftStroke { Key = key, K = CraftTree.Nodes[link.Key].Pos, V = CraftTree.Nodes[link.Value].Pos, Pts = CachedCraftPath(link.Key, link.Value), From = o.Pos, Start = Time.unscaledTime, From01 = take ? 0f : 1f, To01 = take ? 1f : 0f });
            }
        }
        /// <summary>
        /// Rebuilds the sketch mesh's stroke list every frame from craftStrokes. Each stroke lasts
        /// 0.5 s with quadratic ease-out; at t 0.5 the solid amount is 75% of the way. Finished
        /// strokes are dropped, and the state is refreshed once so the settled links render
        /// normally.
        /// </summary>
        private void TickCraftStrokes() {
            var ss = craftFog?.SketchStrokes;
            if (ss == null) return;
            if (craftStrokes.Count == 0) {
                // With nothing animating, the mesh is cleared and dirtied only once, when leftover
                // strokes remain.
                if (ss.Strokes.Count > 0) { ss.Strokes.Clear(); ss.SetVerticesDirty(); }
                return;
            }
            ss.Strokes.Clear();
            bool any = false;
            for (int i = craftStrokes.Count - 1; i >= 0; i--) {
                var st = craftStrokes[i];
                float t = Mathf.Clamp01((Time.unscaledTime - st.Start) / 0.5f);
                if (t >= 1f) { craftStrokes.RemoveAt(i); any = true; continue; }
                float eased = 1f - (1f - t) * (1f - t);
                ss.Strokes.Add(new CraftSketch.Stroke { K = st.K, V = st.V, From = st.From, Pts = st.Pts, Solid = Mathf.Lerp(st.From01, st.To01, eased) });
            }
            ss.SetVerticesDirty();
            if (any) RefreshCraftState();
        }
        /// <summary>
        /// Leaving developer mode restores the fog defaults: no debug or wave, style 3, zero glade
        /// and link scales (with a rescale only if either was non-zero) and fog-clearing paths.
        /// Hiding the debug panel also turns off infinite points and all deeds and recounts points.
        /// </summary>
        internal void CraftDevChanged() {
            if (!CraftFog.Dev) {
                CraftFog.Debug = false;
                CraftFog.WaveOn = false;
                CraftFog.SetStyle(3);
                if (CraftFog.GladeScale != 0f || CraftFog.LinkScale != 0f) {
                    CraftFog.GladeScale = 0f; CraftFog.LinkScale = 0f;
                    craftFog?.ScalesChanged();
                }
                if (CraftPathMode != 0) SetCraftPathMode(0);
            }
            if (craftPoints != null) craftPoints.gameObject.SetActive(craftMode);
            if (!CraftDebugShown) {
                CraftProgress.DebugInfinite = false;
                DebugAllDeeds = false;
                chunkEarned.Clear();
                UpdateCraftPoints();
            }
            UpdateCraftDebug();
            CraftStyleChanged();
        }
        /// <summary>
        /// Mode 0 clears corridors through the fog, and mode 1 only marks the map. Switching to 1
        /// closes every corridor, while switching to 0 rebuilds corridors for taken sketched nodes
        /// that lack one. Path sliders are shown only in mode 0 with the debug panel visible.
        /// </summary>
        private void SetCraftPathMode(int mode) {
            CraftPathMode = mode;
            if (craftModeLabel != null) craftModeLabel.text = L.Id("ui.crafttree.paths", "Paths") + ": " + (mode == 0 ? L.Id("ui.crafttree.paths-clear", "clear fog") : L.Id("ui.crafttree.paths-mark", "mark map"));
            if (craftSliders != null) foreach (var s in craftSliders)
                if (s != null) s.SetActive(mode == 0 && CraftDebugShown);
            if (craftFog == null) return;
            if (mode == 1) {
                foreach (var list in craftCorridors.Values)
                    foreach (var sh in list) craftFog.CloseCorridor(sh);
                craftCorridors.Clear();
            } else {
                foreach (string id in craftTaken) {
                    var n = CraftTree.Nodes[id];
                    if (!craftCorridors.ContainsKey(id) && Sketched(n)) craftCorridors[id] = OpenAround(n);
                }
            }
            CraftFog.DevLog("[CraftTree] paths: " + (mode == 0 ? "clear the fog" : "map marks"));
            RefreshCraftState();
        }
        /// <summary>
        /// Opens a round corridor at the node (start equals end), then a path corridor to each
        /// neighbour that is a taken or pending sketched node not already joined to n, a held start
        /// node, or a node inside an open chunk. Each path shape is recorded in craftShapeLink as
        /// "neighbour|node" so Touches can find it.
        /// </summary>
        private List<CraftFog.Shape> OpenAround(CraftTree.CNode n) {
            var list = new List<CraftFog.Shape>();
            list.Add(craftFog.AddCorridor(n.Pos, n.Pos, CorridorRadius, false));
            if (craftAdj.TryGetValue(n.Id, out var nb)) foreach (var nid in nb) {
                var o = CraftTree.Nodes[nid];
                int j = ChunkOf(o);
                if (!((Sketched(o) && (craftTaken.Contains(o.Id) || pendingAdd.Contains(o.Id)) && !HasCorridor(o.Id, n.Id))
                    || (IsStart(o) && CraftHeld(o.Id)) || (j >= 0 && craftFog.IsOpen(j)))) continue;
                foreach (var sh in craftFog.AddCorridorPath(CachedCraftPath(o.Id, n.Id), CorridorRadius)) { list.Add(sh); craftShapeLink[sh.Id] = o.Id + "|" + n.Id; }
            }
            return list;
        }
        /// <summary>
        /// Matches the recorded link by its left or right id, so either end of a link finds the
        /// shape.
        /// </summary>
        private bool Touches(CraftFog.Shape sh, string id) {
            return craftShapeLink.TryGetValue(sh.Id, out var l) && (l.StartsWith(id + "|") || l.EndsWith("|" + id));
        }
        private bool HasCorridor(string owner, string to) {
            if (!craftCorridors.TryGetValue(owner, out var list)) return false;
            foreach (var sh in list) if (Touches(sh, to)) return true;
            return false;
        }
        /// <summary>
        /// Closes n's own corridor list, then removes from every other list any shape whose link
        /// touches n, walking each list backward so RemoveAt keeps indices valid.
        /// </summary>
        private void CloseAround(CraftTree.CNode n) {
            if (craftCorridors.TryGetValue(n.Id, out var list)) {
                foreach (var sh in list) { craftFog.CloseCorridor(sh); craftShapeLink.Remove(sh.Id); }
                craftCorridors.Remove(n.Id);
            }
            foreach (var o in craftCorridors.Values)
                for (int i = o.Count - 1; i >= 0; i--)
                    if (Touches(o[i], n.Id)) { craftFog.CloseCorridor(o[i]); craftShapeLink.Remove(o[i].Id); o.RemoveAt(i); }
        }
        /// <summary>
        /// Developer diagnostic coroutine: after a realtime delay, logs each layer under craftRoot
        /// with its placement, its canvas, fixed sample points projected to screen with no camera,
        /// and its material shader, then the bounding box of the seam mesh.
        /// </summary>
        private IEnumerator CraftLayerProbe() {
            yield return new WaitForSecondsRealtime(HeadBgH); if (craftRoot == null) yield break;
            var pts = new[] { Vector2.zero, new Vector2(0f, 1212f), new Vector2(-372f, 1128f), new Vector2(660f, 1416f) };
            var sb = new StringBuilder("[CraftTree] layer placement:");
            foreach (Transform t in craftRoot) {
                var r = t as RectTransform; if (r == null) continue;
                var cv = t.GetComponent<Canvas>();
                sb.Append($"\n  {t.name}: active {t.gameObject.activeInHierarchy}, pos {r.anchoredPosition}, scale {r.localScale}, lossy {r.lossyScale.x:0.0000}/{r.lossyScale.y:0.0000}, canvas ");
                sb.Append(cv != null ? $"own (scale {cv.scaleFactor:0.000}, root {cv.isRootCanvas})" : "-");
                sb.Append("; screen:");
                foreach (var p in pts) sb.Append($" {p}->{RectTransformUtility.WorldToScreenPoint(null, r.TransformPoint(p))}");
                var g = t.GetComponent<Graphic>();
                if (g != null && g.canvasRenderer != null) sb.Append("; material " + (g.materialForRendering != null ? g.materialForRendering.shader.name : "-"));
            }
            var seams = craftFog?.SeamGraphic;
            if (seams != null && seams.Lines != null) {
                // The bounding box starts inverted at ±1e9, so it stays inverted when there are no
                // seam points.
                var mn = new Vector2(1e9f, 1e9f);
                var mx = -mn;
                int pnts = 0;
                foreach (var l in seams.Lines) foreach (var p in l.Pts) { mn = Vector2.Min(mn, p); mx = Vector2.Max(mx, p); pnts++; }
                sb.Append($"\n  seams in mesh: lines {seams.Lines.Count}, points {pnts}, bbox {mn}..{mx}, style {seams.Style}, edges {(seams.Edges != null ? seams.Edges.Count : 0)}");
            }
            CraftFog.DevLog(sb.ToString());
        }
        /// <summary>
        /// Hop distance from the nearest start node. It is computed once by breadth-first search
        /// over craftAdj and cached in craftDepth, with 9999 for unreachable ids. Start nodes get 0
        /// and their neighbours 1; if there are no start nodes the cache stays empty and the search
        /// reruns on every call.
        /// </summary>
        private int Depth(string id) {
            if (craftDepth.Count == 0) {
                var q = new Queue<string>();
                foreach (var n in CraftTree.Nodes.Values) if (IsStart(n)) { craftDepth[n.Id] = 0; q.Enqueue(n.Id); }
                while (q.Count > 0) {
                    var cur = q.Dequeue();
                    if (!craftAdj.TryGetValue(cur, out var nb)) continue;
                    foreach (var nid in nb) if (!craftDepth.ContainsKey(nid)) { craftDepth[nid] = craftDepth[cur] + 1; q.Enqueue(nid); }
                }
            }
            return craftDepth.TryGetValue(id, out var dep) ? dep : 9999;
        }
        /// <summary>
        /// Returns the display name when known; otherwise returns the key itself, or null for null.
        /// </summary>
        internal static string ProfessionName(string prof) => prof != null && ProfNames.TryGetValue(prof, out var nm) ? nm : prof;
        /// <summary>
        /// Emits plain text for an option: its mastery flag, any flag-type mods, the mastery mod
        /// lines, and the matching wiki term's title and article.
        /// </summary>
        private void CraftOptionWords(NodeOption o) {
            if (CraftMasteries.TryFlag(o, out var f)) Plain(StatText.Describe(f, 1f));
            foreach (var m in o.Mods) if (StatText.IsFlag(m.Key)) Plain(StatText.Describe(m.Key, m.Value));
            if (CraftMasteries.TryLines(o, out var ms)) foreach (var m in ms) Plain(StatText.DescribeMod(m));
            if (Wiki.Find(CraftTermKey(o.Name)) is Wiki.Term t) { Plain(t.Shown); Plain(Wiki.Article(t)); }
        }
        /// <summary>
        /// Cached after the first build. It holds the searchable nodes whose views are shown,
        /// sketched or start nodes, plus one pseudo-node per chunk with id "area:"+chunk id.
        /// craftAreaHay is refilled here so CraftSearchEntry can match area ids.
        /// </summary>
        internal List<Node> CraftSearchSource() {
            if (craftSearchList != null) return craftSearchList;
            var list = new List<Node>();
            var nodes = CraftTree.SearchNodes;
            foreach (var v in craftViews.Values) {
                var n = v.Node;
                if (!v.Shown && !Sketched(n) && !IsStart(n)) continue;
                if (nodes.TryGetValue(n.Id, out var tn)) list.Add(tn);
            }
            craftAreaHay.Clear();
            for (int i = 0; i < CraftTree.Chunks.Count; i++) {
                var ch = CraftTree.Chunks[i];
                string id = "area:" + ch.Id;
                var sb = new StringBuilder();
                // The English name, then its translation on its own line when that differs.
                void K(string key, string en) { sb.Append(en).Append('\n'); var t = L.Id(key, en); if (t != en) sb.Append(t).Append('\n'); }
                if (!string.IsNullOrEmpty(ch.Name)) K("craft.chunk." + ch.Id + ".name", ch.Name);
                craftAreaHay[id] = SearchText.FoldForSearch(sb.ToString());
                list.Add(new Node { Id = id, Name = ch.Name ?? ch.Id });
            }
            return craftSearchList = list;
        }
        /// <summary>
        /// Supplies search text only for "area:" ids while craft mode is active; node ids fall
        /// through with false.
        /// </summary>
        internal bool CraftSearchEntry(Node n, out (string id, string hay) entry) {
            entry = default;
            if (!craftMode || n.Id == null || !n.Id.StartsWith("area:") || !craftAreaHay.TryGetValue(n.Id, out string hay)) return false;
            entry = (n.Id, hay);
            return true;
        }
        /// <summary>
        /// Force-restyles every node, dims the sketch parts while searching, and passes the chunks
        /// whose area ids are hits to the fog highlight.
        /// </summary>
        internal void CraftSearchVisual() {
            if (craftRoot == null) return;
            bool searching = Searching;
            foreach (var v in craftViews.Values) RestyleCraft(v, true);
            RefreshCraftState();
            foreach (var part in craftSketchParts.Values)
                if (part != null) part.canvasRenderer.SetAlpha(searching ? FlashRest : 1f);
            var areas = new List<int>();
            for (int i = 0; i < CraftTree.Chunks.Count; i++)
                if (searching && IsHit("area:" + CraftTree.Chunks[i].Id)) areas.Add(i);
            craftSearchAreas = areas;
            craftFog?.SearchHighlight(searching, areas);
        }
        /// <summary>
        /// Travel-size nodes that are not start nodes are drawn as sketch marks rather than as node
        /// views.
        /// </summary>
        private static bool Sketched(CraftTree.CNode n) => n.Size == NodeSize.Travel && !IsStart(n);
        /// <summary>
        /// Picks the nearest mark under p in screen pixels. The pick radius is the mark radius in
        /// pixels, capped at MaxPx, plus 4 pixels of slack. With R 10, 2 px per unit and MaxPx 15,
        /// the radius is min(20,15)+4 = 19 px.
        /// </summary>
        private CraftTree.CNode CraftSketchAt(Vector2 p) {
            if (craftSketch == null) return null;
            float ppu = Mathf.Max(0.001f, craftFog.PxPerUnit);
            float best = float.MaxValue;
            CraftTree.CNode bw = null;
            foreach (var m in colMarks) {
                float all = Mathf.Min(m.R * ppu, m.MaxPx) + 4f;
                float d = (m.P - p).magnitude * ppu;
                // FindNodeAt resolves the mark back to its node by exact position equality.
                if (d < all && d < best) { best = d; bw = FindNodeAt(m.P); }
            }
            return bw;
        }
        /// <summary>
        /// Returns the closest active node view whose centre lies within half its drawn size of p.
        /// </summary>
        private CraftTree.CNode ShownNodeAt(Vector2 p) {
            CraftTree.CNode best = null; float bd = float.MaxValue;
            foreach (var v in craftViews.Values) {
                if (v.Go == null || !v.Go.activeInHierarchy) continue;
                float hit = TreeStyle.Size(v.Node.Size) * 0.5f;
                float d = (v.Node.Pos - p).magnitude;
                if (d <= hit && d < bd) { bd = d; best = v.Node; }
            }
            return best;
        }
        private CraftTree.CNode FindNodeAt(Vector2 p) {
            foreach (var v in craftViews.Values)
                if (v.Node.Pos == p) return v.Node;
            return null;
        }
        /// <summary>
        /// Packs all visual state into one int (held 1, pending 2, refund 4, available 8, hit 32,
        /// looks held 64, confirm 0x80, pending choice+1 from bit 8, plus search, saved choice and
        /// refund option terms). The view refreshes only when the key changes or force is set; held
        /// and available alone gives 9.
        /// </summary>
        private void RestyleCraft(CraftNodeView v, bool force = false) {
            if (v == null || !v.Initialized || v.View == null) return;
            string id = v.Node.Id;
            int key = (IsConfirmWaiting(id) ? 0x80 : 0) | (CraftHeld(id) ? 1 : 0) | (pendingAdd.Contains(id) ? 2 : 0) | (refundSel.Contains(id) ? 4 : 0) |
                      (CraftAvailable(v.Node) ? 8 : 0) | (Searching ? WispsPerZone : 0) | (IsHit(id) ? 32 : 0) | (LooksHeldCraft(id) ? 64 : 0) |
                      ((pendingChoice.TryGetValue(id, out int tw) ? tw + 1 : 0) << 8) | (((Craft?.ChoiceOf(id) ?? -1) + 1) << WispsPerZone) | (refundOpt.Contains(id) ? 0x1000000 : 0);
            if (!force && key == v.Key) return;
            v.Key = key;
            if (bound != null) v.View.Refresh(bound);
        }
        /// <summary>
        /// A node looks held when mastery grants access to it and it has already been seen.
        /// </summary>
        private bool LooksHeldCraft(string id) => Craft?.MasteredAccess(id) == true && CraftTree.Nodes.TryGetValue(id, out var n) && CraftSeen(n);
        /// <summary>
        /// Uses the node's dedicated art when present and otherwise falls back to the icon looked
        /// up by icon name and node name.
        /// </summary>
        internal Sprite CraftIcon(Node n) {
            if (!CraftTree.Nodes.TryGetValue(n.Id, out var cn)) return null;
            return CraftArt(cn) ?? IconOf(cn.Icon, cn.Name);
        }
        /// <summary>
        /// Delegates the take to progress and re-checks clearings on success; fog and strokes are
        /// left to other code.
        /// </summary>
        private bool CraftTakeNow(string id) {
            var p = Craft;
            if (p == null || !CraftTree.Nodes.TryGetValue(id, out var n)) return false;
            if (!p.Take(id)) return false;
            CheckClearings();
            return true;
        }
        /// <summary>
        /// Refunds one paid node, then removes it from craftTaken before its strokes fade and its
        /// corridors close, and finally re-checks clearings.
        /// </summary>
        private bool CraftDropNow(string id) {
            var p = Craft;
            if (p == null || !CraftTree.Nodes.TryGetValue(id, out var n)) return false;
            if (!p.DropPaid(new List<string> { id })) return false;
            craftTaken.Remove(id);
            CraftStrokes(n, false);
            CloseAround(n);
            CheckClearings();
            return true;
        }
        /// <summary>
        /// Shelf label: the node's profession, or else its chunk's profession, localized. Without
        /// either it falls back to the sector name, and returns null when there is none.
        /// </summary>
        private string CraftShelf(string id) {
            if (!CraftTree.Nodes.TryGetValue(id, out var cn)) return null;
            string prof = cn.Prof;
            if (string.IsNullOrEmpty(prof) && cn.Chunk != null) {
                var h = CraftTree.Chunks.Find(x => x.Id == cn.Chunk);
                if (h != null) prof = ChunkProf(h);
            }
            if (!string.IsNullOrEmpty(prof))
                return L.Id("craft.prof." + prof, ProfNames.TryGetValue(prof, out var nm) ? nm : prof);
            var s = string.IsNullOrEmpty(cn.Sector) ? null : CraftTree.Sectors.Find(x => x.Id == cn.Sector);
            return s == null ? null : L.Id("craft.sector." + s.Id + ".name", s.Name);
        }
        /// <summary>
        /// True when the flag's format text contains a placeholder such as {amount}: a lowercase
        /// start, excluding {key.…} entries and {Amount}.
        /// </summary>
        private static bool HasKnob(Stat flag) => KnobIn(StatText.FormatInfo(flag).Item1);
        private static bool KnobIn(string text) => Regex.IsMatch(text ?? "", @"\{(?!key\.)[a-z][\w.-]*\}");
    }
}
