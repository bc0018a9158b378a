using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Game;
using PassiveTree.Skills;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

public partial class TreeWindow : MonoBehaviour, IWikiHost
{
    private void TickZones()
    {
        void Redraw()
        {
            zoneField.SetVerticesDirty();
            zoneRunes.SetVerticesDirty();
            zoneMarks.SetVerticesDirty();
            zoneFlow.SetVerticesDirty();
            zoneRuneFlow?.SetVerticesDirty();
            zoneRim?.SetVerticesDirty();
            for (int i = 0; i < crimsonParts.Count; i++)
                if (crimsonParts[i] != null) crimsonParts[i].SetVerticesDirty();
        }

        if (zoneField == null) return;

        // Clearing the key instead of keeping it makes sure the first frame after the build always
        // rebuilds, even if the key string comes out the same.
        if (Building)        // mid-build layers reset; rebuilding now would just be thrown away
        {
            zoneKey = null;  // the next settled frame rebuilds
            return;
        }

        // The key lists every held or queued portal, in tree order, so queuing or unqueuing a
        // portal changes it.
        string key = "";
        if (PortalZone.Enabled && bound != null)
            foreach (string pid in Tree.Portals)
                if (bound.IsAllocated(pid) || IsPending(pid)) key += pid + ",";
        
        key += "|" + PortalZone.Radius.ToString("0.#") + "|" + links.Count;  // a path or a border appearing changes the answer
        if (bound != null && !craftMode) key += "|" + Jewels.ZoneKey(bound);  // rebuild on a gem changing, never per frame
        // Any difference in the key triggers a full rebuild; frames whose key is unchanged only
        // advance the fades.
        if (key != zoneKey)
        {
            zoneKey = key;
            RebuildZones();
        }

        bool live = false;
        float t = Time.unscaledDeltaTime;
        for (int i = zoneSet.Zones.Count - 1; i >= 0; i--)
        {
            var z = zoneSet.Zones[i];
            // Fades in over 1.1 seconds and out over 0.33 seconds of unscaled time, so zones still
            // animate while the game is paused. A step of t/1.1 means a full fade-in takes 1.1 s
            // whatever the frame rate.
            z.Fade = Mathf.MoveTowards(z.Fade, z.Want ? 1f : 0f, t / (z.Want ? 1.1f : 0.33f));
            // Only a zone that is unwanted and fully faded is removed. Clearing the key forces the
            // next frame to rebuild the halos and flows, which hold zone indices that this removal
            // has just shifted.
            if (!z.Want && z.Fade <= 0f) { zoneSet.Zones.RemoveAt(i); zoneKey = null; }  // faded out - dropped, and rebuilt next frame
            else live |= z.Fade > 0f;
        }

        zoneSet.Live = live;
        zoneSet.Flat = lod >= 2;
        zoneSet.Quiet = lod >= 1;

        // With no zone visible, the meshes are redrawn once to clear them. Resetting the beat to
        // zero means this happens only on the first idle frame, not on every idle frame.
        if (!live)
        {
            if (zoneBeat != 0f) { zoneBeat = 0f; Redraw(); }
            return;
        }

        // Redraws are capped at 30 per second (one every 1/30 ≈ 0.033 s), not one per frame.
        if (Time.unscaledTime < zoneBeat) return;
        zoneBeat = Time.unscaledTime + 1f / 30f;
        Redraw();
    }

    private void RebuildZones()
    {
        BindZoneStates();

        PortalZoneSet.Zone AddZone(string id)
        {
            var nz = new PortalZoneSet.Zone { Id = id, Phase = PortalZone.Phase(id) };
            zoneSet.Zones.Add(nz);
            return nz;
        }

        // Every zone is marked unwanted first and then re-marked if it still applies. A zone that
        // no longer applies is kept and fades out rather than vanishing.
        foreach (var z in zoneSet.Zones) z.Want = false;
        if (PortalZone.Enabled && bound != null)
            foreach (string pid in Tree.Portals)
            {
                if (!bound.IsAllocated(pid) && !IsPending(pid)) continue;
                if (!Tree.Nodes.TryGetValue(pid, out var pn) || pn == null) continue;
                // An existing zone is reused by id, so its fade and phase carry over across
                // rebuilds.
                var z = zoneSet.Zones.Find(x => x.Id == pid) ?? AddZone(pid);
                z.At = pn.Pos;
                z.Radius = PortalZone.Radius;
                z.Want = true;
            }
        if (bound != null && !craftMode)
            foreach (var jz in Jewels.Zones(bound, true))
            {
                if (!jz.Jewel.RunicZone) continue;  // only runic gems paint a zone
                // Gem zones are keyed by socket id, so a portal and a socket with the same id
                // would share one zone.
                var z = zoneSet.Zones.Find(x => x.Id == jz.Socket) ?? AddZone(jz.Socket);
                z.At = jz.Center;
                z.Radius = jz.Radius;
                z.Want = true;
                z.Crimson = jz.Jewel.Crimson;
                z.Emerald = jz.Jewel.Emerald;
                z.Amber = jz.Jewel.Amber;
                z.Inner = jz.Inner;
            }
        // Halos and flows store indices into the zone list, so they are rebuilt after the list has
        // settled.
        zoneSet.Halos.Clear();
        zoneSet.Flows.Clear();     // rebuilt with the lines below
        UpdateCutCircles();
        // With no zones, the framed set is emptied, so no node stays marked.
        if (zoneSet.Zones.Count == 0) { SetZoneFramed(portalFramed, new HashSet<string>()); return; }

        // Hop count from the nearest zone to every node, so each flow along a link runs away
        // from the end that is closer to a zone.
        var steps = new Dictionary<string, int>();
        // Each zone gets its own breadth-first pass from its node. A node missing from the tree is
        // kept at its distance but is not expanded.
        foreach (var z in zoneSet.Zones)
        {
            var dist = new Dictionary<string, int> { [z.Id] = 0 };
            var queue = new Queue<string>();
            queue.Enqueue(z.Id);
            while (queue.Count > 0)
            {
                string id = queue.Dequeue();
                int d = dist[id];
                if (!Tree.Nodes.TryGetValue(id, out var nn) || nn == null) continue;
                foreach (string next in Tree.Around(nn))
                    if (!dist.ContainsKey(next)) { dist[next] = d + 1; queue.Enqueue(next); }
            }
            // The kept value is the smallest hop count over all zones, so a node two hops from one
            // zone and five from another counts as 2.
            foreach (var kv in dist)          // a node is near where any zone reaches it
                if (!steps.TryGetValue(kv.Key, out int s) || kv.Value < s) steps[kv.Key] = kv.Value;
        }

        // A link runs backwards when its A end is further from a zone than its B end.
        bool Back(LinkView lv) =>
            (steps.TryGetValue(lv.A.Id, out int sa) ? sa : int.MaxValue) >
            (steps.TryGetValue(lv.B.Id, out int sb) ? sb : int.MaxValue);

        // Closes a traced piece and files it as a flow, oriented to run away from the zone.
        void Flush(List<Vector2> pts, int zone, string key, Vector2 from, bool back, LinkView link)
        {
            // A piece with fewer than two points cannot draw a line, so it is dropped. The buffer
            // is cleared either way.
            if (pts.Count < 2) { pts.Clear(); return; }
            var clean = pts.ToArray();
            pts.Clear();
            // A link that is missing from the hop map on both ends compares MaxValue with
            // MaxValue, so it is turned to run away from the zone's centre instead.
            if (back) Array.Reverse(clean);
            else if (!steps.ContainsKey(link.A.Id) && !steps.ContainsKey(link.B.Id) && (clean[clean.Length - 1] - from).sqrMagnitude < (clean[0] - from).sqrMagnitude)
                Array.Reverse(clean);
            zoneSet.Flows.Add(new PortalZoneSet.Flow
            {
                Pts = clean, Len = PortalZone.Length(clean),
                Zone = zone, Link = link,
                Phase = PortalZone.Phase(key + "|" + zone)
            });
        }

        // The same zones, shown on the nodes themselves: a node inside a zone's band gets a
        // halo from the nearest zone.
        var lit = new HashSet<string>();
        foreach (var n in Tree.Nodes.Values)
        {
            if (n == null || n.Size == NodeSize.Socket) continue;        // a jewel's own ring, not a point
            if (!craftMode && !TreeAreas.Visible(n)) continue;           // boards that would not show don't glow
            int zone = -1, tests = 0;
            float best = float.MaxValue, cov = 0f;
            float size = TreeStyle.Size(n.Size);
            for (int i = 0; i < zoneSet.Zones.Count; i++)
            {
                var z = zoneSet.Zones[i];
                float d = (n.Pos - z.At).magnitude;
                // Only the band between Inner and Radius counts. A node exactly at either edge is
                // inside the band.
                if (d > z.Radius || d < z.Inner) continue;               // outside reach, or inside the inner edge
                if (n.Id == z.Id) continue;                              // the zone's own node stays plain
                float c = 1f; tests++;
                // Tests counts every zone whose band holds the node, even the ones that lose. The
                // nearest centre wins, and a tie keeps the earlier zone.
                if (d >= best) continue;
                best = d; zone = i; cov = c;
            }
            if (zone < 0) continue;
            zoneSet.Halos.Add(new PortalZoneSet.Halo
            {
                At = n.Pos, Size = TreeStyle.Size(n.Size), Coverage = cov,
                Phase = PortalZone.Phase(n.Id), Zone = zone, Overlaps = tests, Node = n.Id
            });
            lit.Add(n.Id);
        }
        SetZoneFramed(portalFramed, lit);

        // One flow per piece of each link that runs inside a circle, trimmed to the circle. The
        // buffers are working space, reused per zone.
        var pts2 = new List<Vector2>();
        var caps = new List<(float, float)>();
        for (int l = 0; l < links.Count; l++)
        {
            var path = links[l].Path;
            if (path == null || path.Length < 2) continue;
            for (int zi = 0; zi < zoneSet.Zones.Count; zi++)
            {
                var z = zoneSet.Zones[zi];
                pts2.Clear();
                for (int j = 0; j + 1 < path.Length; j++)
                {
                    PortalZone.ClipBand(path[j], path[j + 1], z.At, z.Radius, z.Inner, caps);
                    // A segment with no part in the band closes whatever piece was being traced,
                    // so one link can give several separate flows per zone.
                    if (caps.Count == 0) { Flush(pts2, zi, links[l].A.Id + links[l].B.Id, z.At, Back(links[l]), links[l]); continue; }
                    foreach (var (ta, tb) in caps)
                    {
                        var a = Vector2.Lerp(path[j], path[j + 1], ta);
                        var b = Vector2.Lerp(path[j], path[j + 1], tb);
                        // A gap of more than 0.5 units (0.25 squared) between the last point and
                        // the next span starts a new piece. Closer spans are joined into one.
                        if (pts2.Count > 0 && (pts2[pts2.Count - 1] - a).sqrMagnitude > 0.25f)  // a real gap closes the piece
                            Flush(pts2, zi, links[l].A.Id + links[l].B.Id, z.At, Back(links[l]), links[l]);
                        // The start point is added only for a fresh piece. A joined span adds just
                        // its end, so shared corners are not repeated.
                        if (pts2.Count == 0) pts2.Add(a);
                        pts2.Add(b);
                    }
                }
                // Closes the piece still open at the end of the link.
                Flush(pts2, zi, links[l].A.Id + links[l].B.Id, z.At, Back(links[l]), links[l]);
            }
        }

        LogOnce.Say("[Зона]", $"кругов {zoneSet.Zones.Count}, узлов {zoneSet.Halos.Count}, " +
            $"потоков {zoneSet.Flows.Count}, связей в дереве {links.Count}", false);
    }

    // --- Worlds ---
    //
    // The tree is painted in tile-sized blocks that are built on demand and filed by
    // tile key. Each block has two canvases - links beneath nodes.

    private RectTransform Layered(string name)
    {
        var rt = UiKit.Go(name, content).GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = Vector2.zero;
        return rt;
    }

    private Tile TileAt(Vector2 pos)
    {
        // FloorToInt keeps negative positions on negative tiles. For example, x = -10 lands on
        // tile -1, not tile 0 as truncation would give.
        int tx = Mathf.FloorToInt(pos.x / TileSize), ty = Mathf.FloorToInt(pos.y / TileSize);
        long key = TileKey(tx, ty);
        if (tiles.TryGetValue(key, out var t)) return t;

        // The shared layers are made once, on the first tile. Their creation order is their
        // sibling order and so their draw order: zones, gems, links, marks, gems, nodes, zone
        // tops, gems, beams.
        if (linkLayer == null || nodeLayer == null)
        {
            zoneLayer = ZoneField();     // first, so zones lie beneath every tile's links
            BuildJewelLayers();
            linkLayer = Layered("Links");
            zoneMarkLayer = ZoneMarks();
            BuildJewelOverLinks();
            nodeLayer = Layered("Nodes");
            zoneTopLayer = ZoneTop();
            BuildJewelOverNodes();
            beamLayer = Beams();
        }

        t = new Tile { Bounds = new Rect(tx * TileSize, ty * TileSize, TileSize, TileSize) };
        t.Links_ = TilePart($"L{tx}_{ty}", linkLayer, clickable: false);
        t.Nodes_ = TilePart($"T{tx}_{ty}", nodeLayer, clickable: true);
        t.LinksCanvas = t.Links_.GetComponent<Canvas>();
        t.NodesCanvas = t.Nodes_.GetComponent<Canvas>();
        t.NodesRay = t.Nodes_.GetComponent<GraphicRaycaster>();

        // The halo is a second mesh beneath the bodies, so its glow reaches under the links beside it.
        t.Halo = MeshPart(t, "Halo", 8f, true);   // first, so bodies lie above every halo
        t.Body = MeshPart(t, "Body", 3.6f, false);
        tiles[key] = t;
        tileList.Add(t);
        return t;
    }

    private GameObject TilePart(string name, Transform parent, bool clickable)
    {
        var go = UiKit.Go(name, parent);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = Vector2.zero;
        // Nested under another canvas, needs its own.
        var c = go.AddComponent<Canvas>();
        c.overrideSorting = false;
        if (clickable) go.AddComponent<GraphicRaycaster>();
        return go;
    }

    private LinkMesh MeshPart(Tile t, string name, float width, bool glow)
    {
        var go = UiKit.Go(name, t.Links_.transform);
        var rt = go.GetComponent<RectTransform>();
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(20000f, 20000f);
        var m = go.AddComponent<LinkMesh>();
        m.Links = t.Links;
        m.Width = width;
        m.Glow = glow;
        m.raycastTarget = false;
        return m;
    }

    private void FileLink(LinkView lv)
    {
        // Filed by midpoint: a link stands on the single tile that owns it, and that
        // tile's bounds grow to cover both of its ends.
        var t = TileAt((lv.A.Pos + lv.B.Pos) * 0.5f);
        t.Links.Add(lv);
        // Bounds cover both ends, so the culling overlap test still shows a link whose midpoint
        // tile is off screen but which reaches into view.
        t.Bounds = Grow(Grow(t.Bounds, lv.A.Pos), lv.B.Pos);
    }

    private static Rect Grow(Rect r, Vector2 p) => Rect.MinMaxRect(
        Mathf.Min(r.xMin, p.x), Mathf.Min(r.yMin, p.y),
        Mathf.Max(r.xMax, p.x), Mathf.Max(r.yMax, p.y));

    // World rectangle currently on screen; everything while the viewport or the zoom
    // is not usable yet.
    private Rect VisibleWorld()
    {
        // Until the viewport and zoom are usable, a 2,000,000-unit square is returned, so every
        // tile counts as visible.
        if (viewportRect == null || zoom <= 0f || viewportRect.rect.width < 1f || viewportRect.rect.height < 1f)
            return new Rect(-1e6f, -1e6f, 2e6f, 2e6f);
        var half = viewportRect.rect.size * 0.5f;
        var p = content.anchoredPosition;
        float hx = half.x / zoom, hy = half.y / zoom;
        // For example, with the content at (100, 0), a zoom of 2 and an 800×600 viewport: half =
        // (400, 300), hx = 200, hy = 150, and the rect is x = -250, y = -150, w = 400, h = 300.
        return new Rect(-p.x / zoom - hx, -p.y / zoom - hy, hx * 2, hy * 2);
    }

    public void MarkCullDirty() => cullDirty = true;

    public void MarkVisibleDirty() => visibleDirty = true;

    public void AnimateHover(NodeView node)
    {
        if (!hoverAnimations.Contains(node)) hoverAnimations.Add(node);
    }

    private void TickHoverAnimations()
    {
        for (int i = hoverAnimations.Count - 1; i >= 0; i--)
        {
            if (hoverAnimations[i] == null || !hoverAnimations[i].TickHover(Time.unscaledDeltaTime))
                hoverAnimations.RemoveAt(i);
        }
    }
    // Zoom below which the tree is drawn flat - always a little above the minimum zoom,
    // so the farthest zoom-out is flat.
    private float FlatBelow => Mathf.Max(FlatZoom, MinZoom * 1.08f);

    public bool LowDetail => lod >= 1;

    public int Lod => lod;

    private void ApplyLod(bool force = false)
    {
        // Detail level 2 is below FlatBelow, 1 is below GlowZoom, and 0 is otherwise.
        int want = zoom < FlatBelow ? 2 : zoom < GlowZoom ? 1 : 0;
        if (!force && want == lod) return;
        lod = want;

        if (craftMode)
        {
            ApplyCraftLod();
            return;
        }

        // A forced apply refreshes every view directly. That is why the tiles below only have
        // their level stamped and are not walked again.
        if (force)
            foreach (var v in views.Values) v.ApplyDetail();
        for (int t = 0; t < tileList.Count; t++)
        {
            var tile = tileList[t];
            if (!Alive(tile)) continue;
            if (force) tile.Lod = lod;             // every block, so none comes back on the old detail
            else if (tile.On) DetailUp(tile);
        }

        // The link halos are hidden whole at the flat detail.
        bool rim = lod < 2;
        for (int i = 0; i < tileList.Count; i++)
            if (tileList[i].Halo != null && tileList[i].Halo.enabled != rim) tileList[i].Halo.enabled = rim;
    }

    private static bool Alive(Tile t) => t != null && t.Links_ != null && t.Nodes_ != null;

    // Raises a tile to the current detail and reapplies it to the tile's nodes.
    private void DetailUp(Tile t)
    {
        // Nodes are reapplied only when the tile's level differs, so waking at the same level
        // costs nothing.
        if (t.Lod == lod) return;
        t.Lod = lod;
        for (int i = 0; i < t.Nodes.Count; i++)
            if (t.Nodes[i] != null) t.Nodes[i].ApplyDetail();
    }
    
    private void Cull(bool force)
    {
        if (content == null || tileList.Count == 0) return;
        var visible = VisibleWorld();
        float m = TileSize;
        // One tile of margin on each side, so tiles are shown slightly before they scroll into
        // view.
        visible = new Rect(visible.x - m, visible.y - m,
            visible.width + m * 2, visible.height + m * 2);

        // The margin absorbs pans small enough that nothing new enters, so small moves
        // skip the pass entirely.
        if (!force && lastCull.width > 0f &&
            Mathf.Abs(visible.x - lastCull.x) < 175f &&
            Mathf.Abs(visible.y - lastCull.y) < 175f &&
            Mathf.Abs(visible.width - lastCull.width) < 175f) return;
        lastCull = visible;

        // Off screen: hidden at once. On screen: shown at once when forced, otherwise
        // queued to wake a few at a time.
        bool any = false;
        for (int t = 0; t < tileList.Count; t++)
        {
            var tile = tileList[t];
            if (!Alive(tile)) continue;
            bool want = tile.Bounds.Overlaps(visible);
            if (want == tile.On) continue;

            if (!want)
            {
                tile.Show(false);
                // A tile still queued is taken off the queue, so it never wakes once it has left
                // the view.
                toWake.Remove(tile);   // never woken, so never "unwoken"
                any = true;
            }
            else if (force)
            {
                tile.Show(true);
                DetailUp(tile);
                if (tile.Dirty) PaintTile(tile);
                any = true;              // this tile now contributes nodes at once
            }
            else if (!toWake.Contains(tile))
            {
                toWake.Add(tile);
            }
        }

        if (any) visibleDirty = true;
    }

    // Diagnostic reads for the test host: what the cull is holding back.
    internal int TestAsleep => asleep.Count;

    // Wakes asleep nodes from the end of the list for as long as the frame budget allows,
    // at least one per frame.
    private void TickWakeNodes()
    {
        if (asleep.Count == 0 || Building || root == null || !root.activeInHierarchy) return;

        double ms = IsOpen ? BuildMsWatching : 4.0;
        nodeWakeClock.Restart();
        int n = 0;
        // The n == 0 test guarantees at least one node per frame, even when the budget is already
        // spent.
        while (asleep.Count > 0 && (n == 0 || nodeWakeClock.Elapsed.TotalMilliseconds < ms))
        {
            var go = asleep[asleep.Count - 1];
            asleep.RemoveAt(asleep.Count - 1);
            // Null or already-active entries are still removed but do not count toward n.
            if (go == null || go.activeSelf) continue;   // gone or already awake
            go.SetActive(true); n++;
        }

        // All awake: the visible lists are rebuilt.
        if (asleep.Count == 0) visibleDirty = true;
    }

    private void TickTiles()
    {
        int n = 0;
        wakeClock.Restart();
        // At least two tiles wake per frame, and more only while under 3 ms.
        while (toWake.Count > 0 && (n < 2 || wakeClock.Elapsed.TotalMilliseconds < 3.0))
        {
            var t = toWake[toWake.Count - 1];
            toWake.RemoveAt(toWake.Count - 1);

            // A tile that left the view, died or was shown by a forced cull while queued is
            // skipped.
            if (!Alive(t) || t.On || !t.Bounds.Overlaps(lastCull)) continue;
            double b = wakeClock.Elapsed.TotalMilliseconds;
            t.Show(true);
            DetailUp(t);
            if (t.Dirty) PaintTile(t);
            TestWoken++;
            TestWakeMaxMs = Math.Max(TestWakeMaxMs, wakeClock.Elapsed.TotalMilliseconds - b);
            n++;
            visibleDirty = true;                    // each is live at once, not when the batch ends
        }
    }

    // Diagnostic reads for the test host: the split the profiles are chased against.
    internal (int all, int on, int pending, int stale) TestTiles()
    {
        int on = 0, stale = 0;
        foreach (var t in tileList)
        {
            if (!Alive(t)) continue;
            if (t.On) on++;
            if (!t.Links_.activeSelf || !t.Nodes_.activeSelf) stale++;
        }
        return (tileList.Count, on, toWake.Count, stale);
    }

    internal void TestFit() => FitToScreen();

    internal int TestStaleTiles() => tileList.Count(t => Alive(t) && t.On && t.Lod != lod);

    // Drives the same zoom step the mouse wheel does.
    internal void TestZoom(float factor) => ZoomBy(factor);

    private void RebuildVisibleLists()
    {
        visibleDirty = false;
        pulsing.Clear();

        // A tile still waiting to wake has not contributed yet.
        for (int i = 0; i < tileList.Count; i++)
        {
            var t = tileList[i];
            // Only tiles that are alive and on contribute breathing nodes.
            if (!Alive(t) || !t.On) continue;
            for (int j = 0; j < t.Nodes.Count; j++)
            {
                if (t.Nodes[j].Breathes) pulsing.Add(t.Nodes[j]);
            }
        }
    }

    public static bool TypingInSearch => Instance != null && IsOpen && Instance.searchFocused;

    private bool TwoStepNode(Node n) => Progress.TwoStep(n);

    private Node NodeById(string id)
    {
        if (id == null) return null;
        if (!craftMode) return Tree.Nodes.TryGetValue(id, out var n) ? n : null;
        return CraftNodeOf(id);
    }

    private bool OptBought(string id) => craftMode
        ? Craft?.HasBoughtOption(id) == true
        : bound != null && bound.HasBoughtOption(id);

    private int HeldChoice(string id) => craftMode
        ? Craft?.ChoiceOf(id) ?? -1
        : bound?.ChoiceOf(id) ?? -1;

    private bool HeldNow(string id) => craftMode
        ? craftTaken.Contains(id)
        : bound != null && bound.IsAllocated(id);

    /// The option shown as lit: the held option (or the switch marked on it) while it is not
    /// being refunded, otherwise the pending choice on a two-step node, or -1.
    public int LitChoice(string id)
    {
        if (bound == null) return -1;
        if (OptBought(id) && !refundOpt.Contains(id) && !refundSel.Contains(id))
            return SwitchChoiceOf(id) >= 0 ? SwitchChoiceOf(id) : HeldChoice(id);
        // A pending choice lights only on a two-step node. Any other pending entry gives -1.
        return pendingChoice.TryGetValue(id, out int c) && TwoStepNode(NodeById(id)) ? c : -1;
    }

    /// Lit when the option is held and not refunded, or a choice is pending on a two-step node.
    public bool MasteryLit(string id) => bound != null &&
        ((OptBought(id) && !refundOpt.Contains(id) && !refundSel.Contains(id)) ||
         (pendingChoice.ContainsKey(id) && TwoStepNode(NodeById(id))));

    /// Points owed for bought options marked for refund whose ids are not in the given set.
    internal int RefundOptCost(ICollection<string> ids)
    {
        if (bound == null) return 0;
        int n = 0;
        foreach (string id in refundOpt)
            if (!ids.Contains(id) && OptBought(id)) n++;
        // For example, two marked options not in the set give 2 × OptionCost.
        return n * Progress.OptionCost;
    }

    internal int OptionPendingDelta()
    {
        if (bound == null) return 0;
        int d = 0;
        foreach (var kv in pendingChoice)
        {
            if (kv.Value < 0 || !TwoStepNode(NodeById(kv.Key))) continue;
            bool bought = OptBought(kv.Key);
            if (!bought) d++;
        }
        foreach (string id in refundOpt)
        {
            // Options whose node is also marked for refund are skipped here, because the next loop
            // subtracts them. This keeps each one from being counted twice.
            if (!refundSel.Contains(id) && OptBought(id)) d--;    // refunded option, node kept
        }
        foreach (string id in refundSel)
        {
            if (OptBought(id)) d--;    // refunded option
        }
        return d;
    }

    /// Options chosen this round on nodes already held.
    private int OptionBuysOnHeld()
    {
        if (bound == null) return 0;
        int d = 0;
        foreach (var kv in pendingChoice)
        {
            // Nodes being bought this round are excluded, because their option travels with the
            // purchase.
            if (!HeldNow(kv.Key) || pendingAdd.Contains(kv.Key)) continue;
            var n = NodeById(kv.Key);
            if (TwoStepNode(n)) d++;
        }
        return d;
    }

    public bool IsPending(string id) => pendingAdd.Contains(id);

    private bool TryView(string id, out NodeView v)
    {
        if (craftMode)
        {
            v = craftViews.TryGetValue(id, out var cv) ? cv.View : null;
            return v != null;
        }
        return views.TryGetValue(id, out v);
    }

    public void NodeClicked(Node n, bool left, bool right)
    {
        // Clicks do nothing until a profile is bound.
        if (n == null || bound == null) return;
        if (!left && !right) return;
        var model = Model;

        FocusSearch(false);
        UnpinTooltip();

        // In a respec, left marks nodes to give back; no other click does anything.
        if (RespecMode)
        {
            if (left) ToggleRefund(n);
            ShowTooltip(n);
            return;
        }

        // Holding the hotkey turns a click into the instant action: left buys, right refunds.
        if (QuickHeld)
        {
            if (left && QuickBuy(n)) { ShowTooltip(n); return; }
            if (right && QuickRefund(n)) { ShowTooltip(n); return; }
        }

        // The swallow window makes a right click that arrives just after a gem was dropped do
        // nothing. The window is cleared after one use.
        if (right && (CarryingJewel || Time.unscaledTime < swallowRightUntil))
        {
            // Right-click while carrying a gem, or just after, drops it and does nothing else.
            swallowRightUntil = 0f;
            if (CarryingJewel) DropCarried();
            ShowTooltip(n);
            return;
        }

        // A held socket: left places the gem on the cursor into it, right lifts its gem out.
        if (IsSocket(n) && model.IsHeld(n.Id) && !IsPending(n.Id) && !refundSel.Contains(n.Id))
        {
            if (left && CursorHasJewel) { PlaceIntoSocket(n); return; }
            if (right && !CursorHasJewel && Jewels.In(n.Id) != null)
            {
                LiftFromSocket(n);
                return;
            }
        }

        if (left)
        {
            // Clicking a portal flashes the portals; a held one does nothing more.
            if (n.Size == NodeSize.Portal)
            {
                FlashPortals(false);
                if (model.IsHeld(n.Id)) { ShowTooltip(n); return; }
            }

            if (TwoStepNode(n))
            {
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                // Shift on a held two-step node with a bought option marks a switch instead of
                // opening the panel.
                if (model.IsHeld(n.Id) && OptBought(n.Id) && shift)
                {
                    MarkSwitchNext(n);
                    model.Changed();
                    ShowTooltip(n);
                    return;
                }
                // Held or pending: picking happens in the pinned panel.
                if (model.IsHeld(n.Id) || IsPending(n.Id))
                {
                    PinTooltip(n);       // opens the panel; picking happens there
                    return;
                }

                Queue(n);
                ShowTooltip(n);
                return;
            }

            // Pending: a mastery with something to choose pins its panel, anything else is unqueued.
            if (IsPending(n.Id))
            {
                if (n.IsMastery && !NothingToChoose(n))
                {
                    PinTooltip(n);
                    return;
                }

                Queue(n);
                ShowTooltip(n);
                return;
            }

            // Held and marked for respec: a second click changes its mind, exactly as a
            // second click on a pending node cancels the queue.
            if (refundSel.Contains(n.Id))
            {
                ToggleRefund(n);
                ShowTooltip(n);
                return;
            }

            // An option marked for refund: a click takes the mark back.
            if (refundOpt.Remove(n.Id))
            {
                Sfx.Pick();
                model.Changed();
                ShowTooltip(n);
                return;
            }

            // A held mastery: shift marks the next option, otherwise its panel pins.
            bool shiftH = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (n.IsMastery && model.IsHeld(n.Id))
            {
                if (shiftH)
                {
                    MarkSwitchNext(n);
                    model.Changed();
                    ShowTooltip(n);
                    return;
                }

                PinTooltip(n);
                return;
            }

            // A travel node whose session choice is still free is queued with that choice at once.
            if (!craftMode && n.Size == NodeSize.Travel && n.Options != null &&
                SessionTravelChoice(n, out int hc) && hc < n.Options.Count &&
                !Model.OptionTaken(n, hc, n.Id) && CanQueue(n))
            {
                QueueWithChoice(n, hc);
                ShowTooltip(n);
                return;
            }

            if (n.IsMastery && !NothingToChoose(n) && CanQueue(n))
            {
                PinTooltip(n);
                return;
            }

            Queue(n);
        }
        else if (right)
        {
            // Right undoes in order: a marked switch, a pending choice, a queued node; a held
            // node is marked for refund.
            if (switchOpt.Remove(n.Id))
            {
                Sfx.Unpick();
                model.Changed();
            }
            else if (TwoStepNode(n) && pendingChoice.Remove(n.Id))
            {
                Sfx.Unpick();
                model.Changed();
            }
            else if (IsPending(n.Id))
            {
                Queue(n);
            }
            else if (model.IsHeld(n.Id))
            {
                ToggleRefund(n);
            }
        }

        ShowTooltip(n);
    }

    public bool CraftMode => craftMode;

    public Color NodeTint(Node n) => craftMode ? CraftNodeTint : Tree.BranchColor(n.Branch);

    public bool LooksHeld(string id) => craftMode ? LooksHeldCraft(id) : bound != null && bound.AreaFx.Granted.Contains(id);

    /// Points free on screen now: queued nodes and extra costs spend, refunds give back.
    private int PendingPointsLeft => bound != null
        ? Model.Available - pendingAdd.Count - Model.ExtraPendingCost + refundSel.Count
        : 0;

    /// Number of planned changes; removals count too.
    private int PendingChanges => pendingAdd.Count + refundSel.Count + pendingAreas.Count
        + refundOpt.Count + OptionBuysOnHeld() + switchOpt.Count;

    /// What the save will leave held.
    private bool HeldAfterPending(string id) =>
        (bound.IsAllocated(id) && !refundSel.Contains(id)) || pendingAdd.Contains(id);

    /// A gate is free when the tree has free gates turned on.
    private bool FreeGate(string id) => Tree.FreeGates && Tree.IsGate(id);
}
