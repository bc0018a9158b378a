/*
 * Builds and refreshes the crafting tree's drawn state: which areas are fogged or opened, which
 * links and sketch marks are drawn, and the header's level, experience and point figures. State
 * changes only set a dirty flag. FlushCraftState then runs one full rebuild, which syncs the fog
 * first, then places the node cards, then collects road and sketch geometry into parallel item and
 * key lists. DistributeCraftChunks hands those lists to per-sector mesh parts, rebuilding only
 * parts whose hash signature changed. Point totals subtract pending node and area claims and add
 * refund selections, so the header and gating react before a claim is confirmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// Clip a line where it first enters fog. Returns null when nothing of
        /// the line remains.
        private Vector2[] ClipAtFog(Vector2[] path) {
            // The result always starts with the first point, so a line whose start already lies in
            // fog keeps only that point and returns null below.
            List<Vector2> outPath = new List<Vector2> { path[0] };
            // Segments are walked in order and the walk stops at the first fog hit, so nothing
            // past the first fogged stretch is kept, even if the line leaves the fog again later.
            for (int i = 0; i + 1 < path.Length; i++) {
                Vector2 from = path[i], to = path[i + 1];
                Vector2 dir = to - from;
                float len = dir.magnitude;
                // Dividing by at least 1 keeps a zero-length segment from producing NaN; for
                // segments of length 1 or more, dir becomes a unit vector.
                dir /= Mathf.Max(1f, len);
                float t = 0f;
                // Marches in 6-unit steps until fog depth reaches 1. For example, on a 20-long
                // segment first fogged near 10, samples at 0 and 6 pass and the one at 12 stops,
                // so the cut lands at 12. The cut can overshoot the true edge by up to one step.
                while (t < len && craftFog.Depth(from + dir * t) < 1f) {
                    t += 6f;
                }
                if (t < len) {
                    // A hit at t = 0 means the segment begins inside fog, so no zero-length stub
                    // is added before stopping.
                    if (t > 0.5f) {
                        outPath.Add(from + dir * t);
                    }
                    break;
                }
                outPath.Add(to);
            }

            return outPath.Count >= 2 ? outPath.ToArray() : null;
        }

        private byte CraftFogState(CraftTree.CNode n) {
            // Packs the two flags into 0–3 (shown = 1, seen = 2), so a change in either flag
            // changes the value that CraftFogChanged compares.
            return (byte)((CraftShown(n) ? 1 : 0) | (CraftSeen(n) ? 2 : 0));
        }

        private void CraftFogChanged() {
            if (craftFog == null) {
                return;
            }
            // While the fog animates, this fires often, so a rebuild is requested only when some
            // node's shown or seen state differs from the snapshot taken at the end of the last
            // rebuild. A node missing from the snapshot also counts as changed.
            if (craftFog.Animating) {
                foreach (CraftTree.CNode n in CraftTree.Nodes.Values) {
                    if (!craftFogVisibility.TryGetValue(n.Id, out byte was) || was != CraftFogState(n)) {
                        RefreshCraftState();
                        return;
                    }
                }
                return;
            }
            RefreshCraftState();
        }

        /// Drawn (or start) nodes next to a chunk's undrawn nodes — the places
        /// where lines enter the chunk.
        private HashSet<string> CraftAreaEntrances(int ci) {
            // Results are cached per chunk index, so later changes to which nodes are sketched do
            // not reach an already cached chunk through this method.
            if (craftAreaEntranceCache.TryGetValue(ci, out HashSet<string> cached)) {
                return cached;
            }
            HashSet<string> set = new HashSet<string>();
            foreach (string id in CraftTree.Chunks[ci].Nodes) {
                CraftTree.CNode n = CraftTree.Nodes[id];
                // Only undrawn, non-start nodes of the chunk are scanned. Their drawn or start
                // neighbours, which may lie outside the chunk, are the entrances.
                if (Sketched(n) || IsStart(n) || !craftAdj.TryGetValue(id, out List<string> adj)) {
                    continue;
                }

                foreach (string a in adj) {
                    CraftTree.CNode o = CraftTree.Nodes[a];
                    if (Sketched(o) || IsStart(o)) {
                        set.Add(a);
                    }
                }
            }

            return craftAreaEntranceCache[ci] = set;
        }

        private void RefreshCraftState() {
            // Only marks the state as dirty, so many requests in one frame collapse into a single
            // rebuild when FlushCraftState next runs.
            craftStateDirty = true;
        }

        internal void FlushCraftState() {
            if (!craftStateDirty) {
                return;
            }
            // The flag is cleared before the rebuild, so a refresh requested during the rebuild
            // schedules another flush instead of being lost.
            craftStateDirty = false;
            using (CraftPerf.Scope _ = CraftPerf.Time("refresh")) {
                RefreshCraftStateNow();
            }
        }

        /// <summary>Deed open: no fog, the debug all-deeds switch, or the area
        /// recorded as opened (Craft.IsOpened).</summary>
        private bool ClusterOpen(CraftClusters.Cluster c) {
            // A null cluster is never open.
            return c != null && (CraftProgress.NoFog || DebugAllDeeds || AreaWanted(c.Chunk));
        }

        /// <summary>Area claims still pending locally.</summary>
        internal int CraftPendingAreas => pendingAreas.Count;

        /// Forget all pending claims (local only).
        private void CraftClearPendingAreas() {
            pendingAreas.Clear();
        }

        private bool AreaWanted(string chunk) {
            // With no current progress, every area counts as not opened.
            return Craft?.IsOpened(chunk) ?? false;
        }

        /// <summary>A pending area claim.</summary>
        internal bool AreaPlanned(string chunk) {
            return pendingAreas.Contains(chunk);
        }

        /// <summary>Rebuilds the planned glow only when it has outlines to drop
        /// or has not been built for the current pending set.</summary>
        internal void TickPlannedGlow() {
            if (craftPlannedGlow == null) {
                return;
            }
            // With no pending claims, a rebuild is needed only to drop outlines left from an
            // earlier pending set.
            if (pendingAreas.Count == 0) {
                if (craftPlannedGlow.Outlines.Count > 0) {
                    RefreshPlannedGlow();
                }
                return;
            }
            // A null key means no outline set is memoized, either because none has been built yet
            // or because the last build produced nothing.
            if (plannedGlowKey == null) {
                RefreshPlannedGlow();
            }
        }

        /// <summary>Outlines of the pending area claims, keyed by the sorted
        /// claim ids so the geometry is rebuilt only on a real change.</summary>
        private void RefreshPlannedGlow() {
            if (craftPlannedGlow == null || craftFog == null) {
                return;
            }

            List<string> ids = new List<string>(pendingAreas);
            // Ordinal sorting makes the key independent of set order, so the same claims always
            // give the same key.
            ids.Sort(StringComparer.Ordinal);
            string key = string.Join(",", ids);
            // Skips the rebuild when the claims are unchanged and either there are no claims or
            // their outlines actually exist.
            if (key == plannedGlowKey && (ids.Count == 0 || craftPlannedGlow.Outlines.Count > 0)) {
                return;
            }

            craftPlannedGlow.Outlines.Clear();
            foreach (string id in ids) {
                // A pending id with no matching chunk is skipped, so it adds no outline but still
                // forms part of the key.
                CraftTree.Chunk ch = CraftTree.Chunks.FirstOrDefault(x => x.Id == id);
                if (ch == null) {
                    continue;
                }

                int ci = craftFog.ChunkIndex(ch);
                Vector2[] outline = craftFog.AreaOutline(ci);
                // At least three points are needed for an outline that encloses an area.
                if (outline != null && outline.Length > 2) {
                    craftPlannedGlow.Outlines.Add(outline);
                }
            }

            // Empty only because every outline sits outside the retain radius —
            // don't memoize that, or the glow never appears once you walk up.
            plannedGlowKey = ids.Count > 0 && craftPlannedGlow.Outlines.Count == 0 ? null : key;
            // Marks the mesh for a rebuild even when the outline list is unchanged, so the glow
            // redraws after every rebuild that gets this far.
            craftPlannedGlow.SetVerticesDirty();
        }

        private void RefreshClusterFog() {
            if (craftFog == null || !CraftTree.Loaded) {
                return;
            }

            // Every corridor recorded for clusters is closed and the record cleared first, so each
            // refresh starts from a clean cluster fog.
            foreach (List<CraftFog.Shape> shapes in craftClusterFog.Values) {
                foreach (CraftFog.Shape s in shapes) {
                    craftFog.CloseCorridor(s);
                }
            }

            craftClusterFog.Clear();
            for (int i = 0; i < CraftTree.Chunks.Count; i++) {
                CraftTree.Chunk ch = CraftTree.Chunks[i];
                if (FutureProfession(ch)) {
                    continue;
                }

                // In debug all-deeds mode, an area that is already open counts as wanted, so the
                // debug switch never shuts it.
                bool wanted = AreaWanted(ch.Id) || (DebugAllDeeds && craftFog.IsOpen(i));
                if (wanted && !craftFog.IsOpen(i)) {
                    // The area opens from its badge unless an entrance node is held or pending, in
                    // which case the first such entrance found becomes the origin of the opening.
                    Vector2 attach = craftFog.BadgeAt(i);
                    foreach (string e in CraftClusters.Entrances(ch.Id)) {
                        // Bursting outward from the earned entrance, whether the
                        // claim is banked or still pending confirmation.
                        if (craftTaken.Contains(e) || pendingAdd.Contains(e)) {
                            if (CraftTree.Nodes.TryGetValue(e, out CraftTree.CNode en)) {
                                attach = en.Pos;
                                break;
                            }
                        }
                    }

                    craftFog.SetOpen(i, true, attach);
                } else if (!wanted && craftFog.IsOpen(i)) {
                    if (Craft?.IsOpened(ch.Id) == true || DebugAllDeeds) {
                        continue;
                    }

                    // The area closes toward its badge.
                    craftFog.SetOpen(i, false, craftFog.BadgeAt(i));
                }
            }
        }

        /// The cluster's nodes and their corridors (inside the cluster, or out
        /// to held or pending nodes), as fog shapes.
        private List<CraftFog.Shape> OpenCluster(CraftClusters.Cluster c) {
            List<CraftFog.Shape> forKillEffect = new List<CraftFog.Shape>();
            foreach (string id in c.Nodes) {
                if (!CraftTree.Nodes.TryGetValue(id, out CraftTree.CNode n)) {
                    continue;
                }

                // A corridor from a node's position to itself adds a round patch of radius
                // CorridorRadius around the node.
                forKillEffect.Add(craftFog.AddCorridor(n.Pos, n.Pos, CorridorRadius, false));
                if (!craftAdj.TryGetValue(id, out List<string> adj)) {
                    continue;
                }

                foreach (string m in adj) {
                    // Within the cluster, each edge is added once, from the end whose id sorts
                    // first in ordinal order. Edges that leave the cluster are opened only toward
                    // nodes that are held or pending.
                    if (c.Nodes.Contains(m) ? string.CompareOrdinal(id, m) > 0 : !CraftHeldOrPending(m)) {
                        continue;
                    }

                    forKillEffect.AddRange(craftFog.AddCorridorPath(CachedCraftPath(id, m), CorridorRadius));
                }
            }

            return forKillEffect;
        }

        /// The link meshes, split per sector into buckets sized by the
        /// sector's path length, so a changed line rebuilds one small part.
        private void BuildCraftLinkParts(float reach) {
            // Clears the part, sector-id and bucket maps before refilling them, so parts from a
            // previous build are not carried over.
            craftLinkParts.Clear();
            craftSectorIds.Clear();
            craftSectorBuckets.Clear();

            foreach (CraftTree.Sector sector in CraftTree.Sectors) {
                if (!string.IsNullOrEmpty(sector.Id)) {
                    craftSectorIds.Add(sector.Id);
                }
            }

            Dictionary<string, int> weights = new Dictionary<string, int>();
            foreach (KeyValuePair<string, string> e in CraftTree.Links) {
                string partKey = SectorKey(CraftTree.Nodes[e.Key]);
                int segments = weights.TryGetValue(partKey, out int existing) ? existing : 0;
                // A sector's weight is the sum, over links starting in it, of each link's path
                // point count plus 13. For example, links totalling 24,987 points plus 13 each for
                // 1 link gives 25,000, which needs three buckets below.
                weights[partKey] = segments + CachedCraftPath(e.Key, e.Value).Length + 13;
            }
            foreach (KeyValuePair<string, int> w in weights) {
                // One bucket per started 10,000 of weight, never fewer than one.
                craftSectorBuckets[w.Key] = Mathf.Max(1, Mathf.CeilToInt(w.Value / 10000f));
            }
            // The core part is always created, because any unknown or blank sector maps to the
            // empty key.
            if (!craftSectorBuckets.ContainsKey("")) {
                craftSectorBuckets[""] = 1;
            }
            foreach (string sector in craftSectorIds) {
                // A sector without links still owns a part — the part key must
                // stay total over the source.
                if (!craftSectorBuckets.ContainsKey(sector)) {
                    craftSectorBuckets[sector] = 1;
                }
            }

            foreach (KeyValuePair<string, int> kv in craftSectorBuckets) {
                for (int bucket = 0; bucket < kv.Value; bucket++) {
                    // Each part gets its own child object named after its sector, with "core"
                    // standing in for the empty key, plus its bucket index. The part is stored
                    // under "sector#bucket", the same form that LinkPartKey produces.
                    GameObject go = UiKit.Go("Links_" + (kv.Key.Length > 0 ? kv.Key : "core") + "_" + bucket,
                        craftRoot);
                    RectTransform rt = go.GetComponent<RectTransform>();
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = Vector2.zero;
                    // A nested canvas without sorting override stays in the parent's draw order.
                    go.AddComponent<Canvas>().overrideSorting = false;
                    CraftLinkPart part = new CraftLinkPart();
                    // The halo and body meshes of one part share the same Links list, so filling
                    // that list feeds both meshes.
                    part.Halo = CraftLinkMesh(go.transform, "Halo", 8f, true, part.Links, reach);
                    part.Body = CraftLinkMesh(go.transform, "Body", 3.6f, false, part.Links, reach);
                    craftLinkParts[kv.Key + "#" + bucket] = part;
                }
            }
        }

        private static LinkMesh CraftLinkMesh(Transform parent, string name, float width, bool glow,
            List<LinkView> links, float reach) {
            GameObject go = UiKit.Go(name, parent);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            // The mesh rectangle spans twice the reach plus a 600-unit margin. For example, a
            // reach of 1000 gives a 2600-unit square around the centre.
            rt.sizeDelta = Vector2.one * (reach * 2f + 600f);
            LinkMesh link = go.AddComponent<LinkMesh>();
            link.Links = links;
            link.Width = width;
            link.Glow = glow;
            link.raycastTarget = false;
            // Line geometry is owned and layered by the card layer.
            link.CutByZones = false;
            link.Themed = false;
            return link;
        }

        /// Refresh LOD for the live cards and the line glow.
        private void ApplyCraftLod() {
            foreach (CraftNodeView v in craftViews.Values) {
                // Only initialized cards that have a view are updated.
                if (v.Initialized && v.View != null) {
                    v.View.ApplyDetail();
                }
            }

            // Line glow only in the overview.
            bool glows = Lod < 2;
            foreach (CraftLinkPart k in craftLinkParts.Values) {
                // Halo state is written only when it differs, so repeated calls do not touch
                // unchanged components.
                if (k?.Halo != null && k.Halo.enabled != glows) {
                    k.Halo.enabled = glows;
                }
            }
        }

        /// Part key of a link: its sector plus a hash bucket of the edge.
        private string LinkPartKey(string sector, string a, string b) {
            // A sector absent from the bucket map falls back to one bucket.
            int buckets = craftSectorBuckets.TryGetValue(sector, out int found) ? found : 1;
            // Masking off the sign bit keeps the modulo non-negative. The same edge string hashes
            // the same within a process, so an edge stays in one bucket across refreshes. With one
            // bucket, the key is always "sector#0".
            return sector + "#" + (buckets <= 1 ? 0 : ((a + "|" + b).GetHashCode() & 0x7fffffff) % buckets);
        }

        /// <summary>The sector a card belongs to (blank → core) — a sector id
        /// missing from the layout collapses to core, so a removed sector never
        /// hides its nodes.</summary>
        private string SectorKey(CraftTree.CNode n) {
            return SectorKey(n != null ? n.Sector : null);
        }

        private string SectorKey(string sector) {
            // Blank, null or unlisted sectors all map to the empty key, which is the core part.
            return !string.IsNullOrEmpty(sector) && craftSectorIds.Contains(sector) ? sector : "";
        }

        private void AddRoad(LinkView lv, string key) {
            // colRoad and colRoadKey are parallel lists, so items must always be added through
            // this method to keep their indices aligned.
            colRoad.Add(lv);
            colRoadKey.Add(key);
        }

        private static int Mix(int h, float f) {
            // Multiplies by the FNV prime after XOR-ing in the float's raw bit pattern. As a
            // result, -0 and +0, or different NaN bit patterns, hash differently.
            return (h ^ System.BitConverter.ToInt32(System.BitConverter.GetBytes(f), 0)) * 16777619;
        }

        private static int Mix(int h, int v) {
            return (h ^ v) * 16777619;
        }

        /// Group the just-built collections per part mesh, rebuilding only
        /// parts whose geometry signature changed.
        private void DistributeCraftChunks() {
            foreach (KeyValuePair<string, CraftLinkPart> kv in craftLinkParts) {
                CraftLinkPart part = kv.Value;
                if (part == null) {
                    continue;
                }
                // Starts from the FNV offset basis. The signature covers each road's endpoints,
                // point count and state flags, but not its intermediate points.
                int sig = unchecked((int)2166136261);
                for (int i = 0; i < colRoad.Count; i++) {
                    if (colRoadKey[i] == kv.Key) {
                        LinkView lv = colRoad[i];
                        Vector2 f = lv.Path[0], t = lv.Path[lv.Path.Length - 1];
                        sig = Mix(Mix(Mix(Mix(Mix(Mix(sig, f.x), f.y), t.x), t.y),
                            lv.Path.Length), (lv.Taken ? 1 : 0) | (lv.Half ? 2 : 0)
                            | (lv.Dim ? 4 : 0) | (lv.Refund ? 8 : 0));
                    }
                }
                // Link signatures are stored with an "L" prefix and sketch signatures with an "S"
                // prefix in the same map, so the two kinds of part sharing a key do not overwrite
                // each other.
                if (!craftChunkSig.TryGetValue("L" + kv.Key, out int prev) || prev != sig) {
                    craftChunkSig["L" + kv.Key] = sig;
                    // The whole part is refilled from the collected lists, keeping their order,
                    // and only then are both meshes marked for rebuild.
                    part.Links.Clear();
                    for (int i = 0; i < colRoad.Count; i++) {
                        if (colRoadKey[i] == kv.Key) {
                            part.Links.Add(colRoad[i]);
                        }
                    }
                    part.Halo.SetVerticesDirty();
                    part.Body.SetVerticesDirty();
                }
            }

            // Without a main sketch there is nothing to copy style from, so sketch parts keep
            // their previous contents.
            if (craftSketch == null) {
                return;
            }
            foreach (KeyValuePair<string, CraftSketch> kv in craftSketchParts) {
                CraftSketch part = kv.Value;
                if (part == null) {
                    continue;
                }
                bool touched = false;
                // A material or style copy sets touched, which forces a rebuild even when the
                // geometry signature happens to match.
                if (part != craftSketch) {
                    // Every part shares the main sketch's material and style.
                    if (part.material != craftSketch.material) {
                        part.material = craftSketch.material;
                        touched = true;
                    }
                    if (part.Style != craftSketch.Style) {
                        part.Style = craftSketch.Style;
                        touched = true;
                    }
                }
                int sig = Mix(unchecked((int)2166136261), part.Style);
                for (int i = 0; i < colMarks.Count; i++) {
                    if (colMarkKey[i] == kv.Key) {
                        CraftSketch.Mark m = colMarks[i];
                        sig = Mix(Mix(Mix(Mix(sig, m.P.x), m.P.y), m.R), m.State);
                    }
                }
                for (int i = 0; i < colLinks.Count; i++) {
                    if (colLinkKey[i] == kv.Key) {
                        CraftSketch.Link lk = colLinks[i];
                        sig = Mix(Mix(Mix(Mix(Mix(sig, lk.K.x), lk.K.y), lk.V.x), lk.V.y),
                            lk.State * 2 + (lk.Walked ? 1 : 0));
                    }
                }
                for (int i = 0; i < colEntries.Count; i++) {
                    if (colEntryKey[i] == kv.Key) {
                        CraftSketch.Entry en = colEntries[i];
                        sig = Mix(Mix(Mix(sig, en.Pts[0].x), en.Pts[0].y), en.Taken ? 1 : 0);
                    }
                }

                // A part whose key received no items this pass still gets a signature, and is
                // cleared once that signature changes.
                if (touched || !craftChunkSig.TryGetValue("S" + kv.Key, out int prev) || prev != sig) {
                    craftChunkSig["S" + kv.Key] = sig;
                    part.Marks.Clear();
                    part.Links.Clear();
                    part.Entries.Clear();
                    for (int i = 0; i < colMarks.Count; i++) {
                        if (colMarkKey[i] == kv.Key) {
                            part.Marks.Add(colMarks[i]);
                        }
                    }
                    for (int i = 0; i < colLinks.Count; i++) {
                        if (colLinkKey[i] == kv.Key) {
                            part.Links.Add(colLinks[i]);
                        }
                    }
                    for (int i = 0; i < colEntries.Count; i++) {
                        if (colEntryKey[i] == kv.Key) {
                            part.Entries.Add(colEntries[i]);
                        }
                    }
                    part.SetVerticesDirty();
                }
            }
        }

        private void RefreshCraftStateNow() {
            // Fog is synced first, because everything below reads IsOpen and Depth. The plaque and
            // tasks refresh even when there is no fog.
            RefreshClusterFog();
            RefreshCraftPlaque();
            RefreshCraftTasks();
            if (craftFog == null) {
                return;
            }

            RefreshPlannedGlow();
            UpdateCraftPoints();

            Rect rect = CraftViewport();
            foreach (CraftNodeView view in craftViews.Values) {
                bool shown = CraftShown(view.Node);
                view.Shown = shown;
                bool visible = rect.Contains(view.Node.Pos);
                // A card that becomes shown inside the viewport before its view is initialized
                // requests a cull pass that can create it.
                if (shown && visible && !view.Initialized) {
                    craftCullPending = true;
                }

                PlaceCraft(view, shown, visible);
                if (shown && view.Initialized) {
                    RestyleCraft(view, false);
                }
            }

            int count = 0;
            foreach (CraftNodeView view in craftViews.Values) {
                if (view.Shown) {
                    count++;
                }
            }
            // Only a change in the shown count invalidates the search list and index. Shown sets
            // that change while keeping the same size keep the cached search data.
            if (count != craftSearchShown) {
                craftSearchShown = count;
                craftSearchList = null;
                craftIndex.Clear();
                if (craftMode) {
                    indexTodo = null;
                    searchDirty = true;
                }
            }

            colRoad.Clear();
            colRoadKey.Clear();
            craftRoads.Clear();
            foreach (KeyValuePair<string, string> e in CraftTree.Links) {
                CraftTree.CNode a = CraftTree.Nodes[e.Key], b = CraftTree.Nodes[e.Value];
                bool sa = CraftShown(a), sb = CraftShown(b);
                if (!sa && !sb) {
                    continue;
                }
                // Orients the pair so that a is always the shown end.
                if (!sa) {
                    (a, b) = (b, a);
                }

                Vector2[] path = CachedCraftPath(a.Id, b.Id);
                // A link with one hidden end is drawn only if the hidden end is sketched or a
                // start node. If that end lies in a chunk, it must be sketched even when it is a
                // start node.
                if (!(sa && sb) && !Sketched(b) && !IsStart(b)) {
                    continue;
                }
                if (!(sa && sb) && ChunkOf(b) >= 0 && !Sketched(b)) {
                    continue;
                }
                if (!(sa && sb)) {
                    // Partially hidden routes are cut where they enter fog.
                    path = ClipAtFog(path);
                }

                if (path == null || path.Length < 2) {
                    continue;
                }

                // Claims still waiting for confirmation do not count as taken for line colour.
                bool taken = CraftHeldAfterPending(a.Id) && !IsConfirmWaiting(a.Id);
                bool tb = CraftHeldAfterPending(b.Id) && !IsConfirmWaiting(b.Id);
                LinkView lv = new LinkView {
                    A = CraftNodeOf(a.Id), B = CraftNodeOf(b.Id), Path = path
                };
                lv.Taken = taken && tb;
                // Half means exactly one end is held.
                lv.Half = !lv.Taken && (taken || tb);
                // Held edges touching a node selected for refund show as refund.
                lv.Refund = CraftHeld(a.Id) && CraftHeld(b.Id) && (refundSel.Contains(a.Id) || refundSel.Contains(b.Id));
                // Searching dims non-hits.
                lv.Dim = SearchVisualPolicy.DimLink(Searching, IsHit(a.Id), IsHit(b.Id),
                    taken, tb, IsMarked(a.Id) && CraftHeld(b.Id), IsMarked(b.Id) && CraftHeld(a.Id));
                AddRoad(lv, LinkPartKey(SectorKey(a), a.Id, b.Id));

                // Only fully shown links with views at both ends go into the road list.
                if ((sa && sb) && lv.A != null && lv.B != null) {
                    craftRoads.Add(lv);
                }
            }

            if (craftSketch != null) {
                colMarks.Clear();
                colMarkKey.Clear();
                colLinks.Clear();
                colLinkKey.Clear();
                // Links already drawn as strokes are recorded by their "from|to" key so they get
                // no second sketch line.
                HashSet<string> owned = new HashSet<string>();
                foreach (CraftStroke s in craftStrokes) {
                    owned.Add(s.Key);
                }
                foreach (CraftNodeView view in craftViews.Values) {
                    CraftTree.CNode n = view.Node;
                    // A node is marked only if it is sketched and its fog depth does not fall
                    // below minus (half its size + 20). For example, a node of drawn size 40 is
                    // skipped once the depth drops below -40.
                    if (!Sketched(n) || craftFog.Depth(n.Pos) < -(TreeStyle.Size(n.Size) * 0.5f + 20f)) {
                        continue;
                    }

                    colMarkKey.Add(SectorKey(n));
                    colMarks.Add(new CraftSketch.Mark {
                        P = n.Pos, R = TreeStyle.Size(n.Size) * 0.55f, MaxPx = 10000f,
                        State = craftTaken.Contains(n.Id) ? 2 : (CraftAvailable(n) ? 1 : 0),
                        Seed = n.Id.GetHashCode() & 0xffff
                    });
                }
                foreach (KeyValuePair<string, string> e in CraftTree.Links) {
                    CraftTree.CNode a = CraftTree.Nodes[e.Key], b = CraftTree.Nodes[e.Value];
                    bool sa = Sketched(a) || IsStart(a), sb = Sketched(b) || IsStart(b);
                    // A link is sketched when both ends are drawn (sketched or start), or when one
                    // end is drawn and the other has been seen.
                    if (!(sa && sb) && !(sa && CraftSeen(b)) && !(sb && CraftSeen(a))) {
                        continue;
                    }
                    if (owned.Contains(e.Key + "|" + e.Value)) {
                        continue;
                    }
                    int state;
                    bool ta = CraftHeldAfterPending(a.Id), tb = CraftHeldAfterPending(b.Id);
                    if (ta && tb) {
                        state = 2;
                    } else if ((ta && CraftAvailable(b)) || (tb && CraftAvailable(a))) {
                        state = 1;
                    } else {
                        state = 0;
                    }

                    // For state 1, the frontier is b exactly when b is the held end. Otherwise the
                    // end with the smaller Depth becomes the frontier, and ties go to a.
                    bool frontier = state == 1 ? tb : Depth(b.Id) < Depth(a.Id);
                    CraftTree.CNode fr = frontier ? b : a, back = frontier ? a : b;
                    // Walked links are left out of the sketch when CraftPathMode is 0.
                    if (state == 2 && CraftPathMode == 0) {
                        continue;
                    }

                    colLinkKey.Add(SectorKey(fr));
                    colLinks.Add(new CraftSketch.Link {
                        K = fr.Pos, V = back.Pos, Pts = CachedCraftPath(fr.Id, back.Id), Walked = state == 2, State = state
                    });
                }

                colEntries.Clear();
                colEntryKey.Clear();
                // The area entrances are logged once per session.
                StringBuilder entryLog = craftEntryLog ? null : new StringBuilder();
                for (int i = 0; i < CraftTree.Chunks.Count; i++) {
                    // Entrance curves are made only for closed areas, and none at all when fog is
                    // switched off.
                    if (craftFog.IsOpen(i) || CraftProgress.NoFog) {
                        continue;
                    }
                    CraftTree.Chunk a = CraftTree.Chunks[i];
                    HashSet<string> eps = CraftAreaEntrances(i);
                    // Each entrance curves from its node towards the area's badge.
                    Vector2 ep = craftFog.BadgeAt(i);
                    // Fog style 3 stops the curve farther from the badge.
                    float baseLen = CraftFog.CurrentStyle == 3 ? 77.4f : 66f;
                    foreach (string entrance in eps) {
                        CraftTree.CNode epN = CraftTree.Nodes[entrance];
                        Vector2 axis = ep - epN.Pos;
                        float len = axis.magnitude;
                        float r = TreeStyle.Size(epN.Size) * 0.5f;
                        // Entrances too close to the badge are skipped. For example, with radius
                        // 20 and style other than 3, a curve needs at least 66 + 20 + 10 = 96
                        // units of distance.
                        if (len < baseLen + r + 10f) {
                            continue;
                        }

                        Vector2 pa = epN.Pos + axis / len * r;
                        Vector2 pe = ep - axis / len * baseLen;
                        // The control point sits off the midpoint, perpendicular to the axis, by
                        // 12% of the distance. At 200 units that is a 24-unit bow to the left of
                        // the direction toward the badge.
                        Vector2 mid = (pa + pe) * 0.5f + new Vector2(-axis.y, axis.x) / len * (len * 0.12f);
                        Vector2[] march = new Vector2[13];
                        for (int k = 0; k <= RunnerLimit; k++) {
                            float t = k / 12f;
                            // Quadratic Bézier sample at t = k/12, running from the node's rim (t
                            // = 0) to baseLen short of the badge (t = 1).
                            march[k] = (1 - t) * (1 - t) * pa + 2 * (1 - t) * t * mid + t * t * pe;
                        }
                        bool taken = CraftHeldAfterPending(entrance);
                        colEntryKey.Add(SectorKey(a.Sector));
                        colEntries.Add(new CraftSketch.Entry { Pts = march, Taken = taken });
                        Node src = CraftNodeOf(entrance);
                        // The curve is also drawn as a road from the node to itself, so it follows
                        // the link colours. Its bucket is keyed by the entrance node and a pseudo
                        // id "area:" plus the area id.
                        AddRoad(new LinkView {
                            A = src, B = src, Path = march, Half = taken,
                            Dim = Searching && !IsHit(entrance) && !IsHit("area:" + a.Id)
                        }, LinkPartKey(SectorKey(a.Sector), entrance, "area:" + a.Id));
                    }

                    entryLog?.Append($" {a.Id}:{eps.Count}");
                }

                if (entryLog != null) {
                    craftEntryLog = true;
                    CraftFog.DevLog("[CraftTree] area entrances (lines):" + entryLog);
                }
            }

            DistributeCraftChunks();
            // The point total and fog snapshot are recorded last, so RefreshCraftAvailability and
            // CraftFogChanged compare against the state this rebuild actually drew.
            craftLastPoints = CraftPointsLeft;
            RefreshCraftArrows();
            foreach (CraftTree.CNode n in CraftTree.Nodes.Values) {
                craftFogVisibility[n.Id] = CraftFogState(n);
            }
        }

        private void RefreshCraftAvailability() {
            // Skipped while the tree is being built.
            if (craftFog == null || craftBuilding) {
                return;
            }
            // The local held set is replaced only when its contents differ from the progress data.
            // Unknown and anchor ids are left out of the comparison, as in RestoreCraftTaken.
            var saved = Craft == null ? null : new HashSet<string>(Craft.Taken.Where(id => CraftTree.Nodes.TryGetValue(id, out var n) && !IsAnchor(n)));
            bool takenChanged = saved != null && !craftTaken.SetEquals(saved);
            if (takenChanged) {
                craftTaken.Clear();
                craftTaken.UnionWith(saved);
            }

            // Points read the live count (committed − pending + refund).
            if (takenChanged || craftLastPoints != CraftPointsLeft) {
                RefreshCraftState();
            }
        }

        private int CraftAvailableCached() {
            int frame = Time.frameCount;
            int taken = craftTaken.Count;
            // Recomputed once per frame, or sooner when the held count changes within the frame.
            if (frame != craftLeftFrame || taken != craftLeftTaken) {
                craftLeftFrame = frame;
                craftLeftTaken = taken;
                // Falls back to 0 when there is no current progress.
                craftLeftValue = Progress.Current?.Craft.Available ?? 0;
            }
            return craftLeftValue;
        }

        private int CraftPointsLeft => (CraftFog.Dev && Progress.FreeAllocation)
            ? int.MaxValue
            // Claims count as spent instantly (an area claim costs three) and
            // refund selections return their point.
            : CraftAvailableCached() - pendingAdd.Count - pendingAreas.Count * 3 + refundSel.Count;

        private static CraftProgress Craft => Progress.Current?.Craft;

        /// Mode-swap header: in craft mode the combat attribute stack hides,
        /// the shared header plate resizes, and the level/XP/points block takes
        /// the stack's place.
        internal void CraftHeader() {
            if (topInfoGroup == null) {
                return;
            }
            if (topAttrGroup != null) {
                // The attribute stack is shown only outside craft mode, and outside craft mode
                // nothing more is changed.
                topAttrGroup.gameObject.SetActive(!craftMode);
            }
            if (!craftMode) {
                return;
            }
            CraftProgress cp = Craft;
            if (cp == null || levelText == null) {
                return;
            }

            if (attrFull != null) {
                attrFull.gameObject.SetActive(false);
            }
            topInfoGroup.sizeDelta = new Vector2(TasksW, 136f);
            levelText.text = $"{L.Id("ui.craft.level", "Craft level")} <color=#F4C76F>{cp.Level}</color>";
            if (xpFillBar != null) {
                // A zero or negative experience threshold shows an empty bar rather than dividing
                // by zero. The ratio is clamped to the range 0 to 1.
                xpFillBar.fillAmount = Mathf.Clamp01(cp.XpToNext > 0f ? cp.Xp / cp.XpToNext : 0f);
            }
            // Nodes selected for refund count as points to spend.
            int spend = Mathf.Max(0, cp.Available - pendingAdd.Count - pendingAreas.Count * 3 + refundSel.Count);
            xpText.text = spend > 0
                ? string.Format(L.Id("ui.craft.points-to-spend", "{0} craft points to spend"), spend)
                : L.Id("ui.craft.no-points-to-spend", "No craft points to spend");
            if (craftPoints != null) {
                foreach (Transform c in craftPoints) {
                    // These named children of the points block are hidden in craft mode, so only
                    // its remaining children stay visible under the header.
                    if (c.name == "Surface" || c.name == "Text" || c.name == "XpTrack") {
                        c.gameObject.SetActive(false);
                    }
                }

                UnifiedInfoLayout l = UnifiedInfoLayout.For(rootRect.rect.width, rootRect.rect.height, UiKit.BarScale);
                // Under the SHARED plate, below the attribute-equivalent row.
                craftPoints.anchoredPosition = new Vector2(l.Left, -(l.Top + 136f * l.Scale + 12f));
            }
        }

        /// Progress parts refresh — never rebuilds.
        internal void UpdateCraftPoints() {
            CraftHeader();
            RefreshCraftTasks();
            CraftProgress cp = Craft;
            if (craftPointsText == null || cp == null) {
                return;
            }

            // Shows the committed available count, not the pending-adjusted total.
            craftPointsText.text = string.Format(
                L.Id("ui.craft.points-line", "Craft level {0}  ·  points <color=#F2E6CC>{1}</color>"),
                cp.Level, cp.Available);
            if (craftXpFill != null) {
                craftXpFill.rectTransform.anchorMax = new Vector2(
                    Mathf.Clamp01(cp.XpToNext > 0f ? cp.Xp / cp.XpToNext : 0f), 1f);
            }
        }

        /// No live profession declares future areas → always false.
        private static bool FutureProfession(CraftTree.Chunk c) => false;

        /// Area deed earned.
        internal bool ChunkEarned(int i) {
            // Returns false with no local player or when the index is out of range, even in debug
            // mode.
            if (Player.m_localPlayer == null || i < 0 || i >= CraftTree.Chunks.Count) {
                return false;
            }
            // Debug "all deeds": every area counts as earned.
            if (DebugAllDeeds) {
                return true;
            }
            CraftTree.Chunk ch = CraftTree.Chunks[i];
            return !FutureProfession(ch) && (Craft?.AreaReady(ch.Id) ?? false);
        }

        /// A closed, not yet opened area whose deed is earned; the earned check
        /// is cached per chunk for one second.
        internal bool ChunkReady(int i) {
            // Areas that are already open in the fog, or recorded as opened, are never ready.
            if (craftFog == null || i < 0 || i >= CraftTree.Chunks.Count || craftFog.IsOpen(i) || (Craft?.IsOpened(CraftTree.Chunks[i].Id) ?? false)) {
                return false;
            }
            // When the cache has no entry, the lookup fails and a fresh check is stored. Otherwise
            // the stored result is reused until more than one second of unscaled time has passed,
            // so a newly earned deed can show up to a second late.
            if (!chunkEarned.TryGetValue(i, out (float At, bool Ready) e) || Time.unscaledTime - e.At > 1f) {
                chunkEarned[i] = e = (Time.unscaledTime, ChunkEarned(i));
            }

            return e.Ready;
        }
    }
}
