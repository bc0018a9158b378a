/*
 * Keeps the crafting tree's pending picks, refunds and area openings consistent, and shows them
 * through fog, glow outlines and batched link meshes. Pending picks stay only while a
 * breadth-first walk from anchors and kept nodes still reaches them, and commit applies option
 * refunds, node refunds, area openings and then repeated take passes, in that order. Fog changes
 * only set a dirty flag that FlushCraftState consumes later, so many changes in one frame cost one
 * rebuild. Link lines are split into per-sector bucket parts, each on its own canvas, and
 * DistributeCraftChunks hashes each part's contents so it rebuilds a part only when that part's
 * signature changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost
    {
        // Drops the pending picks that no anchor or kept pick reaches any more.
        void CraftDropOrphanPending()
        {
            // The walk is seeded with every anchor and every taken node not marked for refund;
            // seeds count as reachable even though they are not pending.
            var live = new HashSet<string>();
            var q = new Queue<string>();
            foreach (var cn in CraftTree.Nodes.Values)
                if (IsAnchor(cn) || craftTaken.Contains(cn.Id) && !refundSel.Contains(cn.Id))
                    { live.Add(cn.Id); q.Enqueue(cn.Id); }
            // Only pending nodes are added, so a pending pick survives only if a chain of pending
            // picks links it to a seed. Example: pending P whose only neighbour is taken node T:
            // if T is selected for refund, T is no seed and P is dropped.
            while (q.Count > 0)
            {
                string id = q.Dequeue();
                // A Mastery never opens the way past it.
                if (CraftTree.Nodes[id].Size == NodeSize.Mastery) continue;
                List<string> an;
                // A node with no adjacency entry is a dead end for the walk.
                if (!craftAdj.TryGetValue(id, out an)) continue;
                foreach (var nb in an)
                    if (pendingAdd.Contains(nb) && live.Add(nb)) q.Enqueue(nb);
            }
            // Iterates over a copy because entries are removed from pendingAdd inside the loop.
            foreach (var id in new List<string>(pendingAdd))
                if (!live.Contains(id))
                {
                    pendingAdd.Remove(id);
                    // The stored option choice goes with the pick, so commit cannot later buy an
                    // option for a node that is no longer pending.
                    pendingChoice.Remove(id);
                    CraftTree.CNode cn;
                    if (CraftTree.Nodes.TryGetValue(id, out cn)) CloseAround(cn);
                }
        }

        // Spends the pending picks, one per turn so each can route off the
        // ones already held, and handles the refund and the area openings too.
        bool CraftCommit(List<string> bought)
        {
            // Returns false when there is no craft progress; ids that succeed are appended to
            // bought for the caller.
            var c = Craft; if (c == null) return false;
            // If committing switches fails, no refund, opening or pick below is applied.
            if (!CommitSwitches()) return false;

            // Refunded options go first, unless their node is refunded as a
            // whole; then the refunded picks and whatever the progress no
            // longer holds after them.
            foreach (var id in new List<string>(refundOpt))
                if (!refundSel.Contains(id) && c.HasBoughtOption(id))
                    { c.DropOption(id); RestyleCraft(id); }
            // Cleared even for options skipped because their whole node is being refunded; the
            // node refund below covers them.
            refundOpt.Clear();
            var drop = new List<string>();
            // Only ids actually held go to DropPaid.
            foreach (var id in refundSel) if (craftTaken.Contains(id)) drop.Add(id);
            if (drop.Count > 0)
            {
                // A failed DropPaid returns before refundSel is cleared, so the refund selection
                // stays for another try.
                if (!c.DropPaid(drop)) return false;
                foreach (var id in drop)
                {
                    craftTaken.Remove(id);
                    CraftTree.CNode cn; if (CraftTree.Nodes.TryGetValue(id, out cn)) { CraftStrokes(cn, false); CloseAround(cn); }
                }
                // Dropping paid nodes can make the progress release others; the local craftTaken
                // set is brought back in line with c.Taken and their strokes removed.
                foreach (var id in new List<string>(craftTaken))
                    if (!c.Taken.Contains(id))
                    {
                        craftTaken.Remove(id);
                        CraftTree.CNode cn;
                        if (CraftTree.Nodes.TryGetValue(id, out cn)) { CraftStrokes(cn, false); CloseAround(cn); RestyleCraft(id); }
                    }
                Sfx.Unpick();
            }
            refundSel.Clear();
            // Area openings: a failed cost only tells the player.
            foreach (var ch in new List<string>(pendingAreas))
                if (!c.OpenPaid(ch))
                    try { Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("ui.craft.area-cost", "Opening an area costs {0} craft points"), 3)); } catch { }
            // Any pending area clears chunkEarned, whether or not its opening was paid.
            if (pendingAreas.Count > 0) chunkEarned.Clear();
            pendingAreas.Clear();

            // Guard against looping forever.
            int guard = pendingAdd.Count + 2;
            // EndBatch sits in finally so the batch is closed even if a take throws.
            c.BeginBatch();
            try
            {
            // Each pass takes at most one pick, so pendingAdd.Count passes are enough to take all
            // of them; the guard allows two more.
            while (pendingAdd.Count > 0 && guard-- > 0)
            {
                string done = null;
                // Each pass restarts from the beginning, so a pick that failed only because its
                // neighbour was not held yet can succeed later. Example: C touches only pending B,
                // which touches an anchor; if C comes first, pass one fails C and takes B, pass
                // two takes C.
                foreach (var id in pendingAdd)
                {
                    int ch;
                    // With a stored choice the node is taken along with that option; otherwise a
                    // plain take.
                    if (pendingChoice.TryGetValue(id, out ch) ? c.TakeWith(id, ch) : c.Take(id))
                    { done = id; break; }
                }
                // Nothing left can be taken: the rest stay pending.
                if (done == null) break;
                pendingAdd.Remove(done); pendingChoice.Remove(done); bought.Add(done);
            }
            // Choices left for nodes that are already held, not pending, are bought as options
            // afterwards; a copy is iterated because bought entries are removed.
            foreach (var kv in new List<KeyValuePair<string, int>>(pendingChoice))
                if (!pendingAdd.Contains(kv.Key) && craftTaken.Contains(kv.Key) && !c.HasBoughtOption(kv.Key) && c.BuyOption(kv.Key, kv.Value))
                    { pendingChoice.Remove(kv.Key); RestyleCraft(kv.Key); bought.Add(kv.Key); }
            }
            finally { c.EndBatch(); }

            // True even when some picks could not be taken and stay pending.
            return true;
        }

        /// <summary>
        /// A node can be picked only while points remain, when it is not locked by mastered access
        /// or broken, not an anchor, held or pending, is sketched or seen, and touches a held or
        /// pending neighbour that is not a Mastery.
        /// </summary>
        bool CraftAvailable(CraftTree.CNode n)
        {
            if (CraftPointsLeft <= 0) return false;
            if (Craft?.MasteredAccess(n.Id) == true) return false;
            if (CraftNodeOf(n.Id)?.Broken == true) return false;
            List<string> an;
            if (IsAnchor(n) || craftTaken.Contains(n.Id) || pendingAdd.Contains(n.Id)
                || !Sketched(n) && !CraftSeen(n)
                || !craftAdj.TryGetValue(n.Id, out an)) return false;
            foreach (var a in an)
                // Never through a Mastery.
                if (CraftHeldOrPending(a) && CraftTree.Nodes[a].Size != NodeSize.Mastery) return true;
            return false;
        }


        /// <summary>
        /// Keyed by the ordered pair, so a,b and b,a are cached as separate entries.
        /// </summary>
        Vector2[] CachedCraftPath(string a, string b)
        {
            string k = a + "|" + b; Vector2[] p;
            if (!craftCurveCache.TryGetValue(k, out p)) craftCurveCache[k] = p = CraftTree.PathOf(a, b);
            return p;
        }
        // Same curve, cut where it first runs into full fog.
        Vector2[] ClipAtFog(Vector2[] path)
        {
            // The first point is kept even when it already lies in full fog.
            var keep = new List<Vector2>{ path[0] };
            for (int i = 0; i + 1 < path.Length; i++)
            {
                var a = path[i]; var b = path[i + 1];
                // Max(1, len) avoids dividing by zero for coincident points; segments shorter than
                // one unit then keep a shorter direction.
                var d = b - a; float len = d.magnitude; d /= Mathf.Max(1, len);
                float t = 0;
                while (t < len && craftFog.Depth(a + d * t) < 1f) t += 6f;
                // If the segment's start is already in full fog no cut point is added; either way
                // later segments are not examined.
                if (t < len) { if (t > 0.5f) keep.Add(a + d * t); break; }
                keep.Add(b);
            }
            // Null when fewer than two points survive, such as fog right at the start.
            return keep.Count < 2 ? null : keep.ToArray();
        }
        // The fog state of a node, in one flag byte.
        byte CraftFogState(CraftTree.CNode n)
            => (byte)((CraftShown(n) ? 1 : 0) | (CraftSeen(n) ? 2 : 0));
        void CraftFogChanged()
        {
            if (craftFog == null) return;
            // Outside an animation every fog change refreshes.
            if (!craftFog.Animating) { RefreshCraftState(); return; }
            // While the fog animates, refresh only once a node's fog state moved.
            foreach (var cn in CraftTree.Nodes.Values)
            {
                byte was;
                // A node with no stored state also counts as moved; one change is enough, so the
                // scan stops at the first.
                if (craftFogVisibility.TryGetValue(cn.Id, out was) && was == CraftFogState(cn)) continue;
                RefreshCraftState(); return;
            }
        }
        // The sketched or start nodes that border a chunk's other nodes,
        // cached per chunk.
        HashSet<string> CraftAreaEntrances(int ci)
        {
            HashSet<string> ids;
            if (craftAreaEntranceCache.TryGetValue(ci, out ids)) return ids;
            ids = new HashSet<string>();
            foreach (var id in CraftTree.Chunks[ci].Nodes)
            {
                var cn = CraftTree.Nodes[id];
                List<string> an;
                // Only hidden nodes of the chunk are scanned; their sketched or start neighbours
                // are collected, which may lie outside the chunk.
                if (Sketched(cn) || IsStart(cn)) continue;
                if (!craftAdj.TryGetValue(id, out an)) continue;
                foreach (var nb in an)
                {
                    var o = CraftTree.Nodes[nb];
                    if (Sketched(o) || IsStart(o)) ids.Add(nb);
                }
            }
            // The new set is stored and returned in one step, so later calls for this chunk reuse
            // it.
            return craftAreaEntranceCache[ci] = ids;
        }

        void RefreshCraftState() => craftStateDirty = true;
        internal void FlushCraftState()
        {
            if (!craftStateDirty) return;
            // The flag is cleared before the rebuild, so a refresh requested during it schedules
            // another flush.
            craftStateDirty = false;
            using (CraftPerf.Time("refresh")) RefreshCraftStateNow();
        }
        /// <summary>
        /// A cluster counts as open in no-fog mode, with all deeds debugged, or once its chunk is
        /// opened.
        /// </summary>
        bool ClusterOpen(CraftClusters.Cluster c)
            => c != null && (CraftProgress.NoFog || DebugAllDeeds || AreaWanted(c.Chunk));
        internal int CraftPendingAreas => pendingAreas.Count;
        void CraftClearPendingAreas() => pendingAreas.Clear();
        bool AreaWanted(string chunk)
            => Craft?.IsOpened(chunk) == true;
        internal bool AreaPlanned(string chunk) => pendingAreas.Contains(chunk);
        internal void TickPlannedGlow()
        {
            if (craftPlannedGlow == null) return;
            // With no planned areas, work happens only while outlines remain to be cleared;
            // otherwise rebuilds run only while the key is unset.
            if (pendingAreas.Count == 0)
            {
                if (craftPlannedGlow.Outlines.Count > 0) RefreshPlannedGlow();
                return;
            }
            if (plannedGlowKey == null) RefreshPlannedGlow();
        }
        // Recut when the picked set moves.
        void RefreshPlannedGlow()
        {
            if (craftPlannedGlow == null || craftFog == null) return;
            var ids = new List<string>(pendingAreas);
            // Sorting gives the same key for the same set in any order, so an unchanged set skips
            // the recut.
            ids.Sort(StringComparer.Ordinal);
            var key = string.Join(",", ids);
            if (key == plannedGlowKey && (ids.Count == 0 || craftPlannedGlow.Outlines.Count > 0)) return;
            craftPlannedGlow.Outlines.Clear();
            foreach (var id in ids)
            {
                var chunk = CraftTree.Chunks.FirstOrDefault(x => x.Id == id);
                // Outlines with fewer than three points are not drawn.
                if (chunk != null && craftFog.AreaOutline(craftFog.ChunkIndex(chunk)) is Vector2[] q && q.Length > 2)
                    craftPlannedGlow.Outlines.Add(q);
            }
            // A refresh that found no outlines yet keeps the key clear,
            // so the next poll retries.
            plannedGlowKey = ids.Count > 0 && craftPlannedGlow.Outlines.Count == 0 ? null : key;
            craftPlannedGlow.SetVerticesDirty();
        }
        void RefreshClusterFog()
        {
            // Every corridor shape opened earlier is closed first, so each call rebuilds cluster
            // fog from scratch.
            if (craftFog == null || !CraftTree.Loaded) return;
            foreach (var closed in craftClusterFog.Values)
                foreach (var shape in closed) craftFog.CloseCorridor(shape);
            craftClusterFog.Clear();
            for (int ci = 0; ci < CraftTree.Chunks.Count; ci++)
            {
                var chunk = CraftTree.Chunks[ci];
                if (FutureProfession(chunk)) continue;
                // With all deeds debugged a chunk stays on only if its fog is already open; debug
                // mode never opens it here.
                bool on = AreaWanted(chunk.Id)
                    || DebugAllDeeds && craftFog.IsOpen(ci);
                // A chunk that should be open but is closed is opened; one that is open but no
                // longer wanted is closed, except in debug mode.
                if (on && !craftFog.IsOpen(ci))
                {
                    // Badge at the triggering entrance.
                    var badge = craftFog.BadgeAt(ci);
                    // The badge falls back to the chunk's own spot and moves to the first entrance
                    // that is held or pending.
                    foreach (var eid in CraftClusters.Entrances(chunk.Id))
                        if (craftTaken.Contains(eid) || pendingAdd.Contains(eid))
                        {
                            CraftTree.CNode cn;
                            if (CraftTree.Nodes.TryGetValue(eid, out cn)) { badge = cn.Pos; break; }
                        }
                    craftFog.SetOpen(ci, true, badge);
                }
                else if (!on && craftFog.IsOpen(ci) && Craft?.IsOpened(chunk.Id) != true && !DebugAllDeeds) craftFog.SetOpen(ci, false, craftFog.BadgeAt(ci));
            }
        }
        // One corridor per node plus one per path to a neighbour in the
        // cluster or to a held or pending node outside it.
        List<UI.CraftFog.Shape> OpenCluster(CraftClusters.Cluster c)
        {
            // The shapes are returned so the caller can close the same corridors later.
            var shapes = new List<UI.CraftFog.Shape>();
            foreach (var id in c.Nodes)
            {
                CraftTree.CNode n;
                if (!CraftTree.Nodes.TryGetValue(id, out n)) continue;
                float radius = CorridorRadius;
                // A corridor from the node to itself opens a patch around the node.
                shapes.Add(craftFog.AddCorridor(n.Pos, n.Pos, radius, false));
                List<string> an;
                if (!craftAdj.TryGetValue(id, out an)) continue;
                foreach (var nb in an)
                {
                    // links inside the cluster: draw once
                    if (c.Nodes.Contains(nb) ? string.CompareOrdinal(id, nb) > 0 : !CraftHeldOrPending(nb)) continue;
                    radius = CorridorRadius;
                    shapes.AddRange(craftFog.AddCorridorPath(CachedCraftPath(id, nb), radius));
                }
            }
            return shapes;
        }

        void BuildCraftLinkParts(float reach)
        {
            // All three tables are rebuilt together, since part keys depend on the sector list and
            // bucket counts.
            craftLinkParts.Clear(); craftSectorIds.Clear(); craftSectorBuckets.Clear();
            foreach (var sector in CraftTree.Sectors)
                if (!string.IsNullOrEmpty(sector.Id)) craftSectorIds.Add(sector.Id);
            var weights = new Dictionary<string, int>();
            foreach (var kv in CraftTree.Links)
            {
                var path = CachedCraftPath(kv.Key, kv.Value);
                string sector = SectorKey(CraftTree.Nodes[kv.Key]);
                int oldWeight;
                // A sector's weight is the total point count of its link paths plus 13 per link.
                weights[sector] = (weights.TryGetValue(sector, out oldWeight) ? oldWeight : 0) + path.Length + 13;
            }
            // One part per 10000 weight, rounded up, at least one. Example: weight 25000 gives
            // three parts.
            foreach (var kv in weights) craftSectorBuckets[kv.Key] = Mathf.Max(1, Mathf.CeilToInt(kv.Value / 10000f));
            // The core key and every named sector get one part even without links, so LinkPartKey
            // always finds a bucket.
            if (!craftSectorBuckets.ContainsKey("")) craftSectorBuckets[""] = 1;
            foreach (var id in craftSectorIds) if (!craftSectorBuckets.ContainsKey(id)) craftSectorBuckets[id] = 1;
            foreach (var kv in craftSectorBuckets) for (int i = 0; i < kv.Value; i++)
            {
                var part = UiKit.Go("Links_" + (kv.Key.Length > 0 ? kv.Key : "core") + "_" + i, craftRoot);
                var rt = part.GetComponent<RectTransform>(); rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f); rt.anchoredPosition = Vector2.zero; rt.sizeDelta = Vector2.zero;
                // Own canvas, so each part rebuilds on its own.
                part.AddComponent<Canvas>().overrideSorting = false;
                TreeWindow.CraftLinkPart p = new TreeWindow.CraftLinkPart();
                // Halo and Body share one Links list, so filling it feeds both meshes.
                p.Halo = CraftLinkMesh(part.transform, "Halo", 8f, true, p.Links, reach);
                p.Body = CraftLinkMesh(part.transform, "Body", 3.6f, false, p.Links, reach);
                craftLinkParts[kv.Key + "#" + i] = p;
            }
        }
        static LinkMesh CraftLinkMesh(Transform parent, string name, float width, bool glow, List<LinkView> links, float reach)
        {
            var go = UiKit.Go(name, parent); var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f);
            // Sized to cover the reach on both sides plus a margin, centred on the parent.
            rt.anchoredPosition = Vector2.zero; rt.sizeDelta = Vector2.one * (reach * 2 + 600f);
            var m = go.AddComponent<LinkMesh>(); m.Links = links; m.Width = width; m.Glow = glow; m.raycastTarget = false;
            m.CutByZones = false; return m;
        }

        // Each node view applies its own detail; link halos show only at the
        // two closest levels.
        void ApplyCraftLod()
        {
            foreach (var v in craftViews.Values)
                if (v.Initialized && v.View != null) v.View.ApplyDetail();
            // Halos show only at the two closest levels; enabled is set only when it differs.
            bool linkDetail = Lod < 2;
            foreach (var part in craftLinkParts.Values) if (part?.Halo != null && part.Halo.enabled != linkDetail) part.Halo.enabled = linkDetail;
        }
        /// <summary>
        /// Picks a bucket by hashing the pair "a|b"; the mask keeps the hash non-negative before
        /// the modulo, and one-bucket sectors always use 0.
        /// </summary>
        string LinkPartKey(string sector, string a, string b) { int n, c; n = craftSectorBuckets.TryGetValue(sector, out c) ? c : 1; return sector + "#" + (n <= 1 ? 0 : ((a + "|" + b).GetHashCode() & 0x7fffffff) % n); }
        string SectorKey(CraftTree.CNode n) => SectorKey(n != null ? n.Sector : null);
        /// <summary>
        /// Empty or unlisted sectors all map to the core key "".
        /// </summary>
        string SectorKey(string sector) { if (string.IsNullOrEmpty(sector) || !craftSectorIds.Contains(sector)) return ""; return sector; }
        void AddRoad(LinkView lv, string key) { colRoad.Add(lv); colRoadKey.Add(key); }
        /// <summary>
        /// Mixes a float by its raw bits, so equal values always give equal hashes.
        /// </summary>
        static int Mix(int h, float f) => (h ^ BitConverter.ToInt32(BitConverter.GetBytes(f), 0)) * 16777619;
        static int Mix(int h, int v) => (h ^ v) * 16777619;
        void DistributeCraftChunks()
        {
            foreach (var part in craftLinkParts)
            {
                var chunk = part.Value; if (chunk == null) continue;
                // Each part's signature covers its links' endpoints, point count and state flags
                // in list order.
                int sig = unchecked((int)2166136261u);
                for (int i = 0; i < colRoad.Count; i++) if (colRoadKey[i] == part.Key)
                {
                    var l = colRoad[i]; var p0 = l.Path[0]; var p1 = l.Path[l.Path.Length - 1];
                    sig = Mix(Mix(Mix(Mix(Mix(Mix(sig, p0.x), p0.y), p1.x), p1.y), l.Path.Length), (l.Taken ? 1 : 0) | (l.Half ? 2 : 0) | (l.Dim ? 4 : 0) | (l.Refund ? 8 : 0));
                }
                // The "L" prefix keeps link signatures apart from the "S" sketch signatures in the
                // same table.
                int next; if (craftChunkSig.TryGetValue("L" + part.Key, out next) && next == sig) continue;
                craftChunkSig["L" + part.Key] = sig;
                chunk.Links.Clear();
                for (int i = 0; i < colRoad.Count; i++) if (colRoadKey[i] == part.Key) chunk.Links.Add(colRoad[i]);
                chunk.Halo.SetVerticesDirty(); chunk.Body.SetVerticesDirty();
            }
            if (craftSketch == null) return;
            foreach (var sc in craftSketchParts)
            {
                var sketch = sc.Value; if (sketch == null) continue;
                bool styleChanged = false;
                // Other sketch parts copy the main sketch's material and style, and such a change
                // forces a rebuild even when the signature matches.
                if (sketch != craftSketch)
                {
                    if (sketch.material != craftSketch.material) { sketch.material = craftSketch.material; styleChanged = true; }
                    if (sketch.Style != craftSketch.Style) { sketch.Style = craftSketch.Style; styleChanged = true; }
                }
                int sig = Mix(unchecked((int)2166136261u), sketch.Style);
                // Marks, links and entries all feed one signature per sketch part, seeded with its
                // style.
                for (int i = 0; i < colMarks.Count; i++) if (colMarkKey[i] == sc.Key) { var m = colMarks[i]; sig = Mix(Mix(Mix(Mix(sig, m.P.x), m.P.y), m.R), m.State); }
                for (int i = 0; i < colLinks.Count; i++) if (colLinkKey[i] == sc.Key) { var l = colLinks[i]; sig = Mix(Mix(Mix(Mix(Mix(sig, l.K.x), l.K.y), l.V.x), l.V.y), l.State * 2 + (l.Walked ? 1 : 0)); }
                for (int i = 0; i < colEntries.Count; i++) if (colEntryKey[i] == sc.Key) { var e = colEntries[i]; sig = Mix(Mix(Mix(sig, e.Pts[0].x), e.Pts[0].y), e.Taken ? 1 : 0); }
                int next; if (!styleChanged && craftChunkSig.TryGetValue("S" + sc.Key, out next) && next == sig) continue;
                craftChunkSig["S" + sc.Key] = sig;
                sketch.Marks.Clear(); sketch.Links.Clear(); sketch.Entries.Clear();
                for (int i = 0; i < colMarks.Count; i++) if (colMarkKey[i] == sc.Key) sketch.Marks.Add(colMarks[i]);
                for (int i = 0; i < colLinks.Count; i++) if (colLinkKey[i] == sc.Key) sketch.Links.Add(colLinks[i]);
                for (int i = 0; i < colEntries.Count; i++) if (colEntryKey[i] == sc.Key) sketch.Entries.Add(colEntries[i]);
                sketch.SetVerticesDirty();
            }
        }
    }
}
