/*
 * Draws the skill tree window's portal beams and glowing zones, and splits the tree into tiles
 * whose detail follows the zoom. TickBeams rebuilds the beam and flare lists from the flash state,
 * the hovered portal and which portals are revealed. TickZones hashes every input that shapes the
 * zones and calls RebuildZones only when that hash changes. RebuildZones places the zone circles,
 * then derives node halos and link flow paths that point back into zoneSet.Zones by index. It then
 * fades zones in and out and redraws at most about thirty times a second. Tiles and their canvases
 * are created lazily by TileAt, and ApplyLod pushes the zoom-derived detail level to them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    public partial class TreeWindow : MonoBehaviour, IWikiHost, IClassTreeHost
    {
        /// <summary>
        /// Clears the beams and returns early when nothing is flashing and no portal is hovered, so
        /// idle frames skip rebuilding the portal list.
        /// </summary>
        private void TickBeams()
        {
            if (beams == null) return;
            bool flashing = Flashing;
            string hovered = hoverNodeId;
            // With no hovered node id, a portal under the tooltip counts as hovered. Any hovered
            // node that is not a portal is dropped.
            if (hovered == null && tipNode != null && tipNode.Size == NodeSize.Portal) hovered = tipNode.Id;
            if (hovered != null && !Tree.IsPortal(hovered)) hovered = null;
            if (!flashing && hovered == null) { beams.Shown = false; beams.Flares.Clear(); return; }
            shownPortals.Clear();
            foreach (string id in Tree.Portals)
            {
                if (Tree.Nodes.TryGetValue(id, out Node n) && !JewelReveal.Concealed(n)) shownPortals.Add(id);
            }
            // A concealed portal cannot be the hover focus, because it gets no beams of its own.
            if (hovered != null && !shownPortals.Contains(hovered)) hovered = null;
            if (!flashing && hovered == null) { beams.Shown = false; beams.Flares.Clear(); return; }
            beams.Lines.Clear();
            beams.Flares.Clear();
            // Every unordered pair of shown portals is visited once. With 4 portals that is 6
            // pairs. When flashing, all 6 become beams. When only hovering, just the 3 pairs that
            // touch the hovered portal are kept.
            for (int a = 0; a < shownPortals.Count; a++)
                for (int b = a + 1; b < shownPortals.Count; b++)
                {
                    string pa = shownPortals[a];
                    string pb = shownPortals[b];
                    if (!flashing && pa != hovered && pb != hovered) continue;
                    // A beam is lit only when both of its ends are lit.
                    if (Tree.Nodes.TryGetValue(pa, out Node na) && Tree.Nodes.TryGetValue(pb, out Node nb))
                        beams.Lines.Add(new PortalBeams.Beam { From = na.Pos, To = nb.Pos, Lit = Lit(pa) && Lit(pb) });
                }
            if (flashing)
                foreach (string id in shownPortals)
                    if (Tree.Nodes.TryGetValue(id, out Node n))
                        beams.Flares.Add(new PortalBeams.Flare { At = n.Pos, Size = TreeStyle.Size(NodeSize.Portal), Lit = Lit(id) });
            // Stays hidden when no pair and no flare came out, for example when only one portal is
            // shown and nothing is flashing.
            beams.Shown = beams.Lines.Count > 0 || beams.Flares.Count > 0;
        }
        /// <summary>
        /// Makes one colour variant of a zone graphic per pass: crimson on pass 0, emerald on pass
        /// 1, then one per entry of PortalZone.Tints. Each variant shares zoneSet and is added to
        /// crimsonParts so Redraw refreshes it. The value returned is the graphic from the final
        /// pass.
        /// </summary>
        private T Twin<T>(string name, Transform layer) where T : MaskableGraphic
        {
            T first = null;
            for (int v = 0; v < 2 + PortalZone.Tints.Length; v++)
            {
                bool crimson = v == 0;
                bool emerald = v == 1;
                var tint = v < 2 ? null : PortalZone.Tints[v - 2];
                T g = ZonePart<T>(name + (tint != null ? tint.Name : emerald ? "Emerald" : "Crimson"), layer);
                // Only the listed zone types receive the set, flags and palette. A graphic of any
                // other type is still created and registered, but left unconfigured.
                switch (g)
                {
                    case PortalZoneField f: f.Set = zoneSet; f.Crimson = crimson; f.Emerald = emerald; f.Palette = tint; break;
                    case PortalZoneRim r: r.Set = zoneSet; r.Crimson = crimson; r.Emerald = emerald; r.Palette = tint; break;
                    case PortalZoneRunes u: u.Set = zoneSet; u.Crimson = crimson; u.Emerald = emerald; u.Palette = tint; break;
                    case PortalZoneMarks k: k.Set = zoneSet; k.Crimson = crimson; k.Emerald = emerald; k.Palette = tint; break;
                    case PortalZoneFlow l: l.Set = zoneSet; l.Crimson = crimson; l.Emerald = emerald; l.Palette = tint; break;
                    case PortalZoneRuneFlow s: s.Set = zoneSet; s.Crimson = crimson; s.Emerald = emerald; s.Palette = tint; break;
                }
                crimsonParts.Add(g);
                first = g;
            }
            return first;
        }
        private void BindZoneStates()
        {
            zoneSet.NodeState = NodeState;
            // A link counts as state 1 only when both of its end nodes are lit, and 0 otherwise.
            zoneSet.LinkState = o => Lit(((LinkView)o).A.Id) && Lit(((LinkView)o).B.Id) ? 1 : 0;
        }
        /// <summary>
        /// Folds one value into a running 64-bit hash: xor it in, then multiply. Changing the order
        /// of the folded values changes the result.
        /// </summary>
        private static long Mix(long h, long v) { return (h ^ v) * 1099511628211L; }
        /// <summary>
        /// Each zone graphic is centred on its layer with a 20000 by 20000 rect, so that it spans
        /// the whole tree around the layer origin.
        /// </summary>
        private T ZonePart<T>(string name, Transform parent) where T : Graphic
        {
            GameObject go = UiKit.Go(name, parent);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(20000, 20000);
            return go.AddComponent<T>();
        }
        private Transform ZoneField()
        {
            // Sibling order is drawing order, so fields lie beneath the flames, the flames beneath
            // the rims, and the rims beneath the runes.
            RectTransform layer = Layered("PortalZone");
            zoneField = ZonePart<PortalZoneField>("Field", layer);
            zoneField.Set = zoneSet;
            Twin<PortalZoneField>("Field", layer);
            PortalZoneFlames emerald = ZonePart<PortalZoneFlames>("EmeraldFlames", layer);
            emerald.Set = zoneSet;
            // The flames are registered in crimsonParts only so that Redraw marks them dirty
            // together with the colour variants.
            crimsonParts.Add(emerald);
            zoneRim = ZonePart<PortalZoneRim>("Rim", layer);
            zoneRim.Set = zoneSet;
            Twin<PortalZoneRim>("Rim", layer);
            zoneRunes = ZonePart<PortalZoneRunes>("Runes", layer);
            zoneRunes.Set = zoneSet;
            Twin<PortalZoneRunes>("Runes", layer);
            return layer;
        }

        private Transform ZoneTop()
        {
            RectTransform layer = Layered("PortalZoneTop");
            zoneMarks = ZonePart<PortalZoneMarks>("Marks", layer);
            zoneMarks.Set = zoneSet;
            Twin<PortalZoneMarks>("Marks", layer);
            zoneSparks = ZonePart<PortalZoneSparks>("Sparks", layer);
            return layer;
        }

        private Transform ZoneMarks()
        {
            RectTransform layer = Layered("PortalZoneMarks");
            zoneFlow = ZonePart<PortalZoneFlow>("Flow", layer);
            zoneFlow.Set = zoneSet;
            Twin<PortalZoneFlow>("Flow", layer);
            zoneRuneFlow = ZonePart<PortalZoneRuneFlow>("Runes", layer);
            zoneRuneFlow.Set = zoneSet;
            Twin<PortalZoneRuneFlow>("Runes", layer);
            return layer;
        }
        /// <summary>
        /// Runs every frame. It first checks whether the zone layout has to be rebuilt, then
        /// advances each zone's fade, then redraws at a throttled rate.
        /// </summary>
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
                for (int i = 0; i < crimsonParts.Count; i++) if (crimsonParts[i] != null) crimsonParts[i].SetVerticesDirty();
            }
            // The zone layers do not exist until the first tile is created.
            if (zoneField == null) return;
            // Clearing the key while the tree is building forces a rebuild on the first tick after
            // building ends.
            if (Building) { zoneKey = null; return; }

            // The key hashes every input that changes zone placement: the index and id of each
            // allocated or pending portal, the portal count, the radius, the link count, the
            // saturation radius, the keystone areas and the jewel zones. Any change to these
            // triggers one RebuildZones call.
            long key = unchecked((long)0xcbf29ce484222325);
            if (PortalZone.Enabled && bound != null)
                for (int i = 0; i < Tree.Portals.Count; i++)
                {
                    string id = Tree.Portals[i];
                    if (bound.IsAllocated(id) || IsPending(id))
                        key = Mix(Mix(key, i + 1), id.GetHashCode());
                }
            key = Mix(Mix(Mix(key, Tree.Portals.Count), (long)PortalZone.Radius.GetHashCode()), links.Count);
            // The saturation radius counts only when PortalZone is disabled and the window is
            // outside craft mode. This matches the branch in RebuildZones.
            float norn = bound != null && !craftMode && !PortalZone.Enabled ? NornOracle.SaturationRadius(bound.Owner) : 0f;
            if (norn > 0f)
            {
                key = Mix(Mix(key, 11), Mathf.RoundToInt(norn));
                foreach (string id in Tree.Portals) if (bound.IsAllocated(id) || IsPending(id)) key = Mix(key, id.GetHashCode());
            }
            if (bound != null && !craftMode && KeystoneAreas.On(bound)) key = Mix(Mix(key, 13), (long)KeystoneAreas.Hash);
            if (bound != null && !craftMode) key = Mix(Mix(key, 7), Jewels.ZoneHash(bound));
            if (key != zoneKey)
            {
                zoneKey = key;
                TestZoneRebuilds++;
                RebuildZones();
            }

            bool live = false;
            float dt = Time.unscaledDeltaTime;
            // Fading in takes 1.1 seconds and fading out takes 0.33 seconds. At 60 frames per
            // second, a wanted zone gains about 0.015 each frame. Iterating backwards lets fully
            // faded zones be removed in place.
            for (int i = zoneSet.Zones.Count - 1; i >= 0; i--)
            {
                PortalZoneSet.Zone z = zoneSet.Zones[i];
                z.Fade = Mathf.MoveTowards(z.Fade, z.Want ? 1f : 0f, dt / (z.Want ? 1.1f : 0.33f));
                // Halos and flows store zone indices, so removing a zone shifts those indices.
                // Clearing the key makes the next tick rebuild them.
                if (!z.Want && z.Fade <= 0f) { zoneSet.Zones.RemoveAt(i); zoneKey = null; }
                else live |= z.Fade > 0f;
            }
            zoneSet.Live = live;

            zoneSet.Flat = lod >= 2;
            zoneSet.Quiet = lod >= 1;

            // When nothing is live, one last redraw clears the visuals. Zeroing zoneBeat then
            // stops further redraws while idle.
            if (!live)
            {
                if (zoneBeat != 0f) { zoneBeat = 0f; Redraw(); }
                return;
            }
            if (Time.unscaledTime < zoneBeat) return;
            // Limits redraws to at most one every 1/30 of a second.
            zoneBeat = Time.unscaledTime + 0.033333335f;
            Redraw();
        }
        /// <summary>
        /// Rebuilds every zone from the current state. Zones are matched by id, so a zone that
        /// persists keeps its Fade and Phase. A zone that is no longer wanted stays in the list
        /// with Want false and fades out in TickZones.
        /// </summary>
        private void RebuildZones()
        {
            BindZoneStates();
            foreach (PortalZoneSet.Zone z in zoneSet.Zones) z.Want = false;
            if (PortalZone.Enabled && bound != null)
                foreach (string id in Tree.Portals)
                {
                    if (!bound.IsAllocated(id) && !IsPending(id)) continue;
                    if (!Tree.Nodes.TryGetValue(id, out Node n) || n == null) continue;
                    PortalZoneSet.Zone z = zoneSet.Zones.Find(q => q.Id == id);
                    // Portal zones are created only for allocated or pending portals, at the fixed
                    // PortalZone.Radius.
                    if (z == null) zoneSet.Zones.Add(z = new PortalZoneSet.Zone { Id = id, Phase = PortalZone.Phase(id) });
                    z.At = n.Pos;
                    z.Radius = PortalZone.Radius;
                    z.Want = true;
                }
            // Used as a replacement for the fixed portal zones: the same portals, but sized by the
            // owner's saturation radius.
            if (!PortalZone.Enabled && bound != null && !craftMode)
            {
                float norn = NornOracle.SaturationRadius(bound.Owner);
                if (norn > 0f)
                    foreach (string id in Tree.Portals)
                    {
                        if (!bound.IsAllocated(id) && !IsPending(id)) continue;
                        if (!Tree.Nodes.TryGetValue(id, out Node n) || n == null) continue;
                        PortalZoneSet.Zone z = zoneSet.Zones.Find(q => q.Id == id);
                        if (z == null) zoneSet.Zones.Add(z = new PortalZoneSet.Zone { Id = id, Phase = PortalZone.Phase(id) });
                        z.At = n.Pos;
                        z.Radius = norn;
                        z.Want = true;
                    }
            }
            // Keystone areas become zones with the spirit tint, centred on the area rather than on
            // any node.
            if (bound != null && !craftMode)
                foreach (TreeAreas.Area a in TreeAreas.All(bound, false))
                {
                    if (a.Kind != TreeAreas.Kind.Keystone) continue;
                    PortalZoneSet.Zone z = zoneSet.Zones.Find(q => q.Id == a.Source);
                    if (z == null) zoneSet.Zones.Add(z = new PortalZoneSet.Zone { Id = a.Source, Phase = PortalZone.Phase(a.Source) });
                    z.At = a.Center;
                    z.Radius = a.Radius;
                    z.Want = true;
                    z.Palette = PortalZone.SpiritTint;
                }
            // Only jewels with RunicZone make a zone. Inner turns the circle into a ring, and the
            // jewel flags pick the crimson, emerald or amber look.
            if (bound != null && !craftMode)
                foreach (Jewels.Zone jz in Jewels.Zones(bound, true))
                {
                    if (!jz.Jewel.RunicZone) continue;
                    PortalZoneSet.Zone z = zoneSet.Zones.Find(q => q.Id == jz.Socket);
                    if (z == null) zoneSet.Zones.Add(z = new PortalZoneSet.Zone { Id = jz.Socket, Phase = PortalZone.Phase(jz.Socket) });
                    z.At = jz.Center;
                    z.Radius = jz.Radius;
                    z.Want = true;
                    z.Crimson = jz.Jewel.Crimson;
                    z.Emerald = jz.Jewel.Emerald;
                    z.Palette = jz.Jewel.Amber ? PortalZone.AmberTint : null;
                    z.Inner = jz.Inner;
                }
            zoneSet.Halos.Clear();
            zoneSet.Flows.Clear();
            UpdateCutCircles();
            // With no zones left, the framed set is emptied and no halo or flow work is done.
            if (zoneSet.Zones.Count == 0) { SetZoneFramed(portalFramed, new HashSet<string>()); return; }

            // Holds the fewest link hops from each node to any zone centre. Back uses it to decide
            // which way a flow runs along a link.
            Dictionary<string, int> steps = new Dictionary<string, int>();
            // A link runs backwards when endpoint A is more hops from a zone than endpoint B. An
            // endpoint that was never reached counts as int.MaxValue.
            bool Back(LinkView o)
            {
                int da = steps.TryGetValue(o.A.Id, out int x) ? x : int.MaxValue;
                int db = steps.TryGetValue(o.B.Id, out int y) ? y : int.MaxValue;
                return da > db;
            }
            // Turns the gathered points into one flow. Runs of fewer than 2 points are dropped.
            // The phase is keyed by link ids and zone index, so a flow keeps its animation offset
            // across rebuilds.
            void Flush(List<Vector2> pts, int zone, string key, Vector2 from, bool back, LinkView link)
            {
                if (pts.Count < 2) { pts.Clear(); return; }
                Vector2[] p = pts.ToArray();
                pts.Clear();
                if (back) System.Array.Reverse(p);
                else if (!steps.ContainsKey(link.A.Id) && !steps.ContainsKey(link.B.Id))
                {
                    Vector2 to = p[p.Length - 1] - from;
                    Vector2 other = p[0] - from;
                    if (to.sqrMagnitude < other.sqrMagnitude)
                        System.Array.Reverse(p);
                }
                zoneSet.Flows.Add(new PortalZoneSet.Flow { Pts = p, Len = PortalZone.Length(p), Zone = zone, Link = link, Phase = PortalZone.Phase(key + "|" + zone) });
            }
            // A breadth-first walk from each zone's own node. Afterwards every node keeps the
            // lowest hop count over all zones, so a node 2 hops from one zone and 5 from another
            // stores 2.
            foreach (PortalZoneSet.Zone zone in zoneSet.Zones)
            {
                Dictionary<string, int> d = new Dictionary<string, int> { [zone.Id] = 0 };
                Queue<string> open = new Queue<string>();
                open.Enqueue(zone.Id);
                while (open.Count > 0)
                {
                    string id = open.Dequeue();
                    int s = d[id];
                    if (!Tree.Nodes.TryGetValue(id, out Node n) || n == null) continue;
                    foreach (string nx in Tree.Around(n))
                    {
                        if (d.ContainsKey(nx)) continue;
                        d[nx] = s + 1;
                        open.Enqueue(nx);
                    }
                }
                foreach (KeyValuePair<string, int> kv in d)
                    if (!steps.TryGetValue(kv.Key, out int m) || kv.Value < m) steps[kv.Key] = kv.Value;
            }
            // A node gets a halo when it lies in a zone's band, meaning Inner <= distance <=
            // Radius, and is not that zone's own centre node. With a radius of 200 and an inner
            // radius of 160, a node 150 away is left out. The nearest qualifying zone owns the
            // halo, and Overlaps counts all the zones that qualified.
            var power = new HashSet<string>();
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n == null || n.Size == NodeSize.Socket) continue;
                if (!craftMode && !TreeAreas.Visible(n)) continue;
                int best = -1, count = 0;
                float bestD = float.MaxValue, bestFade = 0f;
                float r = TreeStyle.Size(n.Size);
                for (int i = 0; i < zoneSet.Zones.Count; i++)
                {
                    PortalZoneSet.Zone z = zoneSet.Zones[i];
                    float d = (n.Pos - z.At).magnitude;
                    if (d > z.Radius || d < z.Inner || n.Id == z.Id) continue;
                    float fade = 1f;
                    count++;
                    if (d < bestD) { bestD = d; best = i; bestFade = fade; }
                }
                if (best < 0) continue;
                zoneSet.Halos.Add(new PortalZoneSet.Halo { At = n.Pos, Size = TreeStyle.Size(n.Size), Coverage = bestFade, Phase = PortalZone.Phase(n.Id), Zone = best, Overlaps = count, Node = n.Id });
                power.Add(n.Id);
            }
            // The ids of every node that got a halo are handed on as the framed set.
            SetZoneFramed(portalFramed, power);
            List<Vector2> mark = new List<Vector2>();
            List<(float, float)> spans = new List<(float, float)>();
            // Cuts each link path down to the parts that fall inside each zone band. The pieces
            // become flows that Redraw animates.
            for (int li = 0; li < links.Count; li++)
            {
                Vector2[] path = links[li].Path;
                if (path == null || path.Length < 2) continue;
                Rect box = PathBox(path);
                for (int zi = 0; zi < zoneSet.Zones.Count; zi++)
                {
                    PortalZoneSet.Zone z = zoneSet.Zones[zi];
                    // This cheap box test skips zones that cannot touch the path, unless the test
                    // flag turns culling off.
                    if (!TestNoBoxCull && !BoxNear(box, z.At, z.Radius)) continue;
                    mark.Clear();
                    for (int i = 0; i + 1 < path.Length; i++)
                    {
                        // spans receives parameter intervals along the segment. For a segment from
                        // (0,0) to (10,0), an interval of (0.2, 0.6) becomes the points (2,0) and
                        // (6,0) below.
                        PortalZone.ClipBand(path[i], path[i + 1], z.At, z.Radius, z.Inner, spans);
                        if (spans.Count == 0)
                        {
                            // A segment that lies wholly outside the band ends the current run.
                            Flush(mark, zi, links[li].A.Id + links[li].B.Id, z.At, Back(links[li]), links[li]);
                            continue;
                        }
                        foreach ((float o0, float o1) in spans)
                        {
                            Vector2 a = Vector2.Lerp(path[i], path[i + 1], o0);
                            Vector2 b = Vector2.Lerp(path[i], path[i + 1], o1);
                            // A gap wider than 0.5 units from the previous point starts a new
                            // flow, so two separate crossings of the band are never joined.
                            if (mark.Count > 0 && (mark[mark.Count - 1] - a).sqrMagnitude > 0.5f * 0.5f)
                                Flush(mark, zi, links[li].A.Id + links[li].B.Id, z.At, Back(links[li]), links[li]);
                            if (mark.Count == 0) mark.Add(a);
                            mark.Add(b);
                        }
                    }
                    Flush(mark, zi, links[li].A.Id + links[li].B.Id, z.At, Back(links[li]), links[li]);
                }
            }
            LogOnce.Say("[Zone]", $"circles {zoneSet.Zones.Count}, nodes {zoneSet.Halos.Count}, " + $"flows {zoneSet.Flows.Count}, links in the tree {links.Count}", false);
        }
        /// <summary>
        /// Bounding box of a path. It reads path[0] unguarded, so the path must not be empty; the
        /// caller here only passes paths of two or more points.
        /// </summary>
        private static Rect PathBox(Vector2[] path)
        {
            float l = path[0].x, r = l, b = path[0].y, t = b;
            for (int i = 1; i < path.Length; i++)
            {
                Vector2 p = path[i];
                if (p.x < l) l = p.x; else if (p.x > r) r = p.x;
                if (p.y < b) b = p.y; else if (p.y > t) t = p.y;
            }
            return Rect.MinMaxRect(l, b, r, t);
        }
        /// <summary>
        /// Forces a rebuild and reports the flow count, the summed flow length and the zone count.
        /// </summary>
        internal (int flows, float cover, int zones) TestZoneFlows() { RebuildZones(); float c = 0f; foreach (PortalZoneSet.Flow w in zoneSet.Flows) c += w.Len; return (zoneSet.Flows.Count, c, zoneSet.Zones.Count); }
        /// <summary>
        /// Measures the gap from the circle centre to the box along each axis, where the gap is 0
        /// inside the box's span. For a box from 0 to 10 on both axes, a centre at (13,14) and r =
        /// 4, the gaps are 3 and 4, so the distance is 5. The radius is padded by 1 to 5, and the
        /// test passes.
        /// </summary>
        private static bool BoxNear(Rect box, Vector2 c, float r) { float x = Mathf.Max(0f, Mathf.Max(box.xMin - c.x, c.x - box.xMax)); float y = Mathf.Max(0f, Mathf.Max(box.yMin - c.y, c.y - box.yMax)); r += 1; return x * x + y * y <= r * r; }
        /// <summary>
        /// A zero-size layer centred on the content. Layers created later draw on top.
        /// </summary>
        private RectTransform Layered(string name)
        {
            RectTransform r = UiKit.Go(name, content).GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = Vector2.zero;
            return r;
        }

        /// <summary>
        /// Tiles are keyed by floored grid cell. With a TileSize of 500, position (-10, 740) falls
        /// in cell (-1, 1).
        /// </summary>
        private Tile TileAt(Vector2 pos)
        {
            int tx = Mathf.FloorToInt(pos.x / TileSize);
            int ty = Mathf.FloorToInt(pos.y / TileSize);
            long key = TileKey(tx, ty);
            if (tiles.TryGetValue(key, out Tile t)) return t;

            // The first tile builds all shared layers. This order sets the draw stacking from
            // bottom to top: zone fields, jewel layers, links, zone marks, jewels over links,
            // nodes, zone top, jewels over nodes, beams.
            if (linkLayer == null || nodeLayer == null)
            {
                zoneLayer = ZoneField();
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
            t.Links_ = TilePart("L" + tx + "_" + ty, linkLayer, false);
            t.Nodes_ = TilePart("T" + tx + "_" + ty, nodeLayer, true);
            t.LinksCanvas = t.Links_.GetComponent<Canvas>();
            t.NodesCanvas = t.Nodes_.GetComponent<Canvas>();
            t.NodesRay = t.Nodes_.GetComponent<GraphicRaycaster>();
            t.Halo = MeshPart(t, "Halo", 8f, true);
            t.Body = MeshPart(t, "Body", 3.6f, false);
            tiles[key] = t;
            tileList.Add(t);
            return t;
        }

        /// <summary>
        /// Each tile part gets its own Canvas, so a change in one tile rebuilds only that tile's
        /// batch. Only the node part gets a raycaster, so that clicks reach nodes.
        /// </summary>
        private GameObject TilePart(string name, Transform parent, bool clickable)
        {
            GameObject go = UiKit.Go(name, parent);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = Vector2.zero;
            Canvas c = go.AddComponent<Canvas>();
            c.overrideSorting = false;
            if (clickable) go.AddComponent<GraphicRaycaster>();
            return go;
        }

        /// <summary>
        /// The two meshes of a tile draw the same link list: an 8-wide glow, then a 3.6-wide body
        /// on top. Neither one takes pointer hits.
        /// </summary>
        private LinkMesh MeshPart(Tile t, string name, float width, bool glow)
        {
            GameObject go = UiKit.Go(name, t.Links_.transform);
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(20000, 20000);
            LinkMesh m = go.AddComponent<LinkMesh>();
            m.Links = t.Links;
            m.Width = width;
            m.Glow = glow;
            m.raycastTarget = false;
            return m;
        }

        /// <summary>
        /// A link is filed under the tile that holds its midpoint. The tile bounds then grow to
        /// cover both ends, so culling still catches a link that sticks out of its cell.
        /// </summary>
        private void FileLink(LinkView lv)
        {
            Vector2 mid = (lv.A.Pos + lv.B.Pos) * 0.5f;
            Tile t = TileAt(mid);
            t.Links.Add(lv);
            t.Bounds = Grow(Grow(t.Bounds, lv.A.Pos), lv.B.Pos);
        }

        private static Rect Grow(Rect r, Vector2 p)
        {
            return Rect.MinMaxRect(Mathf.Min(r.xMin, p.x), Mathf.Min(r.yMin, p.y), Mathf.Max(r.xMax, p.x), Mathf.Max(r.yMax, p.y));
        }
        /// <summary>
        /// Converts the viewport into tree coordinates. With an 800 by 600 viewport, zoom 2 and pan
        /// (100, -50), the result is x from -250, y from -125, and size 400 by 300. An unusable
        /// viewport or zoom returns a huge rect, so everything counts as visible.
        /// </summary>
        private Rect VisibleWorld()
        {
            if (viewportRect == null || zoom <= 0f || viewportRect.rect.width < 1f || viewportRect.rect.height < 1f)
                return new Rect(-1000000f, -1000000f, 2000000f, 2000000f);
            Vector2 half = viewportRect.rect.size * 0.5f;
            Vector2 pan = content.anchoredPosition;
            float w = half.x / zoom, h = half.y / zoom;
            return new Rect(-pan.x / zoom - w, -pan.y / zoom - h, w * 2, h * 2);
        }
        public void MarkCullDirty() { cullDirty = true; }
        public void MarkVisibleDirty() { visibleDirty = true; }

        /// <summary>
        /// The flat level never starts at a zoom lower than 8% above MinZoom. With a MinZoom of
        /// 0.5, that threshold is at least 0.54.
        /// </summary>
        private float FlatBelow { get { return Mathf.Max(FlatZoom, MinZoom * 1.08f); } }
        public bool LowDetail { get { return lod >= 1; } }
        public int Lod { get { return lod; } }
        public void AnimateHover(NodeView node) { if (!hoverAnimations.Contains(node)) hoverAnimations.Add(node); }
        /// <summary>
        /// Iterates backwards so that RemoveAt does not skip an entry. A view is dropped when it
        /// has been destroyed or when TickHover reports that it is finished.
        /// </summary>
        private void TickHoverAnimations()
        {
            for (int i = hoverAnimations.Count - 1; i >= 0; i--)
                if (hoverAnimations[i] == null || !hoverAnimations[i].TickHover(Time.unscaledDeltaTime))
                    hoverAnimations.RemoveAt(i);
        }

        /// <summary>
        /// Detail is 2 below FlatBelow, 1 below GlowZoom, and 0 otherwise. A forced call refreshes
        /// every node view and stamps all tiles at once. A normal call updates only tiles that are
        /// on; hidden tiles catch up through DetailUp later.
        /// </summary>
        private void ApplyLod(bool force = false)
        {
            int need = zoom < FlatBelow ? 2 : zoom < GlowZoom ? 1 : 0;
            if (!force && need == lod) return;
            lod = need;
            if (craftMode) { ApplyCraftLod(); return; }
            if (force) foreach (NodeView v in views.Values) v.ApplyDetail();
            for (int i = 0; i < tileList.Count; i++)
            {
                Tile t = tileList[i];
                if (!Alive(t)) continue;
                if (force) t.Lod = lod;
                else if (t.On) DetailUp(t);
            }
            // Halo meshes are turned off at the flat level on every tile, shown or not.
            bool halos = lod < 2;
            for (int i = 0; i < tileList.Count; i++)
            {
                Tile t = tileList[i];
                if (t.Halo != null && t.Halo.enabled != halos) t.Halo.enabled = halos;
            }
        }

        /// <summary>
        /// A tile whose canvas objects have been destroyed is skipped.
        /// </summary>
        private static bool Alive(Tile t) { return t != null && t.Links_ != null && t.Nodes_ != null; }

        /// <summary>
        /// Does nothing when the tile is already at the current level, so repeated calls are cheap.
        /// </summary>
        private void DetailUp(Tile t)
        {
            if (t.Lod == lod) return;
            t.Lod = lod;
            for (int k = 0; k < t.Nodes.Count; k++) if (t.Nodes[k] != null) t.Nodes[k].ApplyDetail();
        }
    }
}
