/*
 * Overlays a parchment map on the small minimap while the local player is in an interior and holds
 * the Breadcrumbs stat. On each Minimap update the Harmony postfix reads a Site from a registered
 * source or from the nearest DungeonGenerator's rooms. It records the shapes the player stands in
 * into a Memory keyed by zone and picks an exit. It redraws the pooled Image pieces only when that
 * memory is dirty or the player's height has moved. The layer, its World container and the pool
 * are static and built once by Ensure; the ZNetScene teardown patch clears them with all memories.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /// <summary>
    /// Craft Compass — dungeon half.
    ///
    /// While the local player is inside an interior and has the Breadcrumbs stat,
    /// a parchment layer is laid over the small minimap. Rooms of the nearest
    /// DungeonGenerator are read as shapes; every room the player stands in is
    /// remembered per zone, together with the nearest way out, and drawn floor by
    /// floor with walls, open doorways, stairs and the exit.
    /// </summary>
    public static class CraftDungeonMap
    {
        /// <summary>
        /// Extra layout sources, tried in order before the vanilla room scan.
        /// The first one that returns a site wins; a throwing source is logged
        /// once and skipped.
        /// </summary>
        public static readonly List<Func<Vector3, Site>> Sources =
            new List<Func<Vector3, Site>>();

        /// <summary>
        /// Per-zone memories; an entry survives while the player is away and is removed on an
        /// inactive update once its LeftAt is older than crumb.forget.
        /// </summary>
        private static readonly Dictionary<Vector2s, Memory> memory = new Dictionary<Vector2s, Memory>();
        /// <summary>
        /// Buffer handed to Registry.Live on every generator scan.
        /// </summary>
        private static readonly List<DungeonGenerator> genBuf = new List<DungeonGenerator>();
        /// <summary>
        /// Rooms under roomsOf from the last RefreshRooms; empty when no generator was in range.
        /// </summary>
        private static Room[] rooms = new Room[0];
        /// <summary>
        /// Pooled pieces under World, reused by index on every redraw; pieces past the last used
        /// index are hidden, never destroyed.
        /// </summary>
        private static readonly List<Image> pool = new List<Image>();

        private static readonly Color Paper = new Color(0.16f, 0.14f, 0.11f, 0.97f);
        private static readonly Color RoomFill = new Color(0.62f, 0.56f, 0.44f, 1f);
        private static readonly Color WallColor = new Color(0.93f, 0.86f, 0.7f, 1f);
        private static readonly Color Door = new Color(0.95f, 0.78f, 0.35f, 1f);

        /// <summary>
        /// Cached vanilla Site plus the generator and scan stamp it was built from; Vanilla
        /// rebuilds when either differs.
        /// </summary>
        private static Site vanilla;
        private static DungeonGenerator vanillaOf;
        private static float vanillaAt;
        /// <summary>
        /// Zone key of the memory in use, and whether the previous update was active; together they
        /// tell the postfix which memory to stamp with LeftAt when the map turns off.
        /// </summary>
        private static Vector2s current;
        private static bool inside;
        /// <summary>
        /// Generator picked by the last room scan and the Time.time from which the next scan is
        /// allowed; roomsAt also serves as the stamp that invalidates the vanilla cache.
        /// </summary>
        private static DungeonGenerator roomsOf;
        private static float roomsAt;
        /// <summary>
        /// Overlay root, its zero-size centred World child that holds every piece, and the player
        /// marker; all three come from Ensure.
        /// </summary>
        private static GameObject layer;
        private static RectTransform world;
        private static RectTransform arrow;
        private static Sprite exitIcon;
        private static Sprite stairsIcon;
        /// <summary>
        /// Time.time gate for reading the site and visiting rooms, pushed 0.25 s ahead after each
        /// visit; siteKey keeps the last read zone between reads.
        /// </summary>
        private static float nextVisit;
        private static Vector2s siteKey;

        /// <summary>
        /// Null when there is no current progress, in which case Has is false.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static bool Has(Stat s) => S?.Has(s) ?? false;

        /// <summary>
        /// Vanilla layout: every Room under the nearest generator, with its size,
        /// yaw, height, entrance flag and the positions of its RoomConnections.
        /// The result is cached for as long as the room scan is unchanged.
        /// </summary>
        private static Site Vanilla(Vector3 me)
        {
            RefreshRooms(me);
            if (roomsOf == null) return null;

            // A hit needs the same generator and the same scan stamp. The key is the generator's
            // zone, so crossing a zone border inside one dungeon keeps its memory.
            if (vanilla != null && vanillaOf == roomsOf && vanillaAt == roomsAt)
                return vanilla;

            // Every rescan changes roomsAt, so the site is rebuilt from scratch even when the same
            // generator is picked again.
            var site = new Site { Key = ZoneSystem.GetZone(roomsOf.transform.position) };
            vanilla = site;
            vanillaOf = roomsOf;
            vanillaAt = roomsAt;

            foreach (var room in rooms)
            {
                // Entries can be destroyed objects; Unity's null check skips them as well.
                if (room == null) continue;
                var shape = new Shape
                {
                    Id = room.GetInstanceID(),
                    Pos = room.transform.position,
                    Yaw = room.transform.eulerAngles.y,
                    Size = new Vector2(room.m_size.x, room.m_size.z),
                    Height = room.m_size.y,
                    Entrance = room.m_entrance
                };
                // Inactive children are included, so connections on disabled objects still count
                // as doors.
                foreach (var conn in room.GetComponentsInChildren<RoomConnection>(true))
                {
                    if (conn != null) shape.Doors.Add(conn.transform.position);
                }
                site.Shapes.Add(shape);
            }
            return site;
        }

        /// <summary>
        /// A source declines by returning null or by throwing; the vanilla scan runs only when
        /// every source declines, so an answering source fully replaces the vanilla layout.
        /// </summary>
        private static Site SiteAt(Vector3 me)
        {
            foreach (var source in Sources)
            {
                Site site = null;
                try
                {
                    site = source(me);
                }
                catch (Exception e)
                {
                    LogOnce.Say("[Breadcrumbs]", e.Message, true);
                }
                if (site != null) return site;
            }
            return Vanilla(me);
        }

        /// <summary>
        /// Re-picks the nearest live generator (within 200 m across, 400 m up or
        /// down) at most every three seconds, and collects all rooms below it.
        /// </summary>
        private static void RefreshRooms(Vector3 me)
        {
            // Returns early only while the throttle runs and a generator is held; with no
            // generator found, every call rescans.
            if (Time.time < roomsAt && roomsOf != null) return;
            roomsAt = Time.time + 3f;

            DungeonGenerator best = null;
            float bestDist = float.MaxValue;
            foreach (var gen in Registry.Live<DungeonGenerator>(Registry.Dungeons, genBuf))
            {
                Vector3 pos = gen.transform.position;
                // Height filter first: a generator more than 400 m above or below is ignored
                // however close it is across.
                if (Mathf.Abs(pos.y - me.y) > 400f) continue;
                float dist = Utils.DistanceXZ(pos, me);
                // Example: generators 150 m and 250 m away across → the 150 m one wins; if both
                // were beyond 200 m, best stays null and rooms is emptied.
                if (dist < bestDist && dist < 200f)
                {
                    bestDist = dist;
                    best = gen;
                }
            }
            roomsOf = best;
            rooms = best != null ? best.GetComponentsInChildren<Room>(true) : new Room[0];
        }

        private static bool Contains(Shape r, Vector3 p)
        {
            // Rotating the offset by the inverse yaw puts p in the room's own axes, so an
            // axis-aligned half-size test suffices. Example: Size 10×6, Height 8 → |x| ≤ 5.3, |z|
            // ≤ 3.3 and |y| ≤ 6 from the centre.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, r.Yaw, 0f)) * (p - r.Pos);
            return Mathf.Abs(local.x) <= r.Size.x * 0.5f + 0.3f
                && Mathf.Abs(local.z) <= r.Size.y * 0.5f + 0.3f
                && Mathf.Abs(local.y) <= r.Height * 0.5f + 2f;
        }

        /// <summary>
        /// The site's own exit if it has one; otherwise the nearest teleport on
        /// roughly this level whose target is not another interior.
        /// </summary>
        private static void FindExit(Memory m, Vector3 me, Site site)
        {
            // An exit supplied by the site always wins, replacing any exit remembered earlier.
            if (site != null && site.Exit.HasValue)
            {
                m.Exit = site.Exit;
                return;
            }
            // The teleport search runs only until an exit is stored in this memory; later calls
            // keep that exit.
            if (m.Exit.HasValue) return;

            float best = float.MaxValue;
            foreach (var tp in Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
            {
                if (tp == null) continue;
                // Only teleports within 150 m vertically count, and none whose target point lies
                // above y 3000.
                if (Mathf.Abs(tp.transform.position.y - me.y) > 150f) continue;
                if (tp.m_targetPoint != null && tp.m_targetPoint.transform.position.y > 3000f) continue;
                // Squared distance is enough to compare, and it avoids a square root per teleport.
                float d = (tp.transform.position - me).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    m.Exit = tp.transform.position;
                }
            }
        }

        /// <summary>
        /// Stores a RoomMark for each shape the player stands in and for each shape the site flags
        /// Known. An existing mark is never replaced; it only flips from Known to visited when the
        /// player enters.
        /// </summary>
        private static void Visit(Memory m, Vector3 me, Site site)
        {
            if (site == null) return;

            foreach (var shape in site.Shapes)
            {
                bool here = Contains(shape, me);
                if (!here && !shape.Known) continue;

                int id = shape.Id;
                // Keyed by shape Id, so a repeated Id keeps the first mark it produced.
                if (m.Rooms.TryGetValue(id, out var mark))
                {
                    if (here && mark.Known)
                    {
                        mark.Known = false;
                        m.Dirty = true;
                    }
                    continue;
                }

                var fresh = new RoomMark
                {
                    Pos = shape.Pos,
                    Yaw = shape.Yaw,
                    Size = shape.Size,
                    Bottom = shape.Pos.y - shape.Height * 0.5f,
                    Height = shape.Height,
                    Known = !here,
                    Fill = shape.Fill
                };
                fresh.Doors.AddRange(shape.Doors);

                float low = float.MaxValue;
                float high = float.MinValue;
                foreach (var door in fresh.Doors)
                {
                    low = Mathf.Min(low, door.y);
                    high = Mathf.Max(high, door.y);
                }
                // Stairs need a non-entrance room with at least two doors whose heights span at
                // least crumb.stairs. Example: doors at y 10 and 16 with crumb.stairs 4 → span 6 →
                // stairs. A room with no doors fails on Count first, before low and high are used.
                fresh.Stairs = !shape.Entrance && fresh.Doors.Count > 1 && high - low >= Tunables.Of("crumb.stairs");

                m.Rooms[id] = fresh;
                m.Dirty = true;
            }
        }

        /// <summary>
        /// Returns without building while the small map image is missing, so the build is retried
        /// on the next update.
        /// </summary>
        private static void Ensure(Minimap map)
        {
            if (layer != null || map.m_mapImageSmall == null) return;

            RectTransform src = map.m_mapImageSmall.rectTransform;
            layer = new GameObject("PT_DungeonMap", typeof(RectTransform));
            var rt = (RectTransform)layer.transform;
            // Taking the small image's parent and rect places the overlay exactly over it; being
            // the last sibling draws it on top.
            rt.SetParent(src.parent, false);
            rt.anchorMin = src.anchorMin;
            rt.anchorMax = src.anchorMax;
            rt.pivot = src.pivot;
            rt.anchoredPosition = src.anchoredPosition;
            rt.sizeDelta = src.sizeDelta;
            rt.localScale = src.localScale;
            rt.SetAsLastSibling();

            var bg = layer.AddComponent<Image>();
            bg.color = Paper;
            bg.raycastTarget = false;
            // Clips pieces to the panel, so rooms scrolled past the edge are cut off.
            layer.AddComponent<RectMask2D>();

            var worldGo = new GameObject("World", typeof(RectTransform));
            world = (RectTransform)worldGo.transform;
            world.SetParent(rt, false);
            // Zero-size anchor at the panel centre: pieces sit at world XZ × scale relative to it,
            // and the postfix shifts it by minus the player's scaled position, keeping the player
            // at the centre.
            world.anchorMin = world.anchorMax = new Vector2(0.5f, 0.5f);
            world.sizeDelta = Vector2.zero;

            // Borrows the large marker's look, or the small one's, for the player arrow.
            Image marker = map.m_largeMarker != null
                ? map.m_largeMarker.GetComponent<Image>()
                : map.m_smallMarker?.GetComponent<Image>();

            var meGo = new GameObject("Me", typeof(RectTransform));
            arrow = (RectTransform)meGo.transform;
            // A sibling of World made after it, so the arrow draws above every piece.
            arrow.SetParent(rt, false);
            arrow.anchorMin = arrow.anchorMax = new Vector2(0.5f, 0.5f);
            arrow.sizeDelta = new Vector2(24f, 24f);
            var img = meGo.AddComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            if (marker != null)
            {
                img.sprite = marker.sprite;
                img.color = marker.color;
            }
            else
            {
                img.color = Door;
            }

            // Starts hidden; the postfix shows it and marks the memory dirty.
            layer.SetActive(false);
        }

        private static Image Take(int i)
        {
            // New pieces are appended under World in index order, so a higher index draws above a
            // lower one.
            while (pool.Count <= i)
            {
                var go = new GameObject("Piece", typeof(RectTransform));
                go.transform.SetParent(world, false);
                var img = go.AddComponent<Image>();
                img.raycastTarget = false;
                pool.Add(img);
            }
            Image piece = pool[i];
            // Only the exit-arrow holder ever gets a label child; hiding it here keeps a reused
            // piece from showing a stale arrow.
            var label = piece.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) label.gameObject.SetActive(false);
            return piece;
        }

        private static bool OnFloor(RoomMark r, float y)
        {
            float floor = Tunables.Of("crumb.floor");
            // Example: Bottom 100, Height 8, crumb.floor 3 → y from 97 to 108 counts as this
            // floor.
            return y >= r.Bottom - floor && y <= r.Bottom + Mathf.Max(r.Height, floor);
        }

        private static Image Piece(ref int n, Sprite sprite, Color color, Vector2 pos, Vector2 size, float rot)
        {
            // n is the next free pool index and advances by one per call; sprite pieces keep their
            // aspect, plain ones stretch to size.
            Image img = Take(n++);
            img.gameObject.SetActive(true);
            img.sprite = sprite;
            img.color = color;
            img.preserveAspect = sprite != null;
            RectTransform rt = img.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            rt.localRotation = Quaternion.Euler(0f, 0f, rot);
            return img;
        }

        /// <summary>
        /// Draws the four edges of a room, leaving a gap wherever a door sits on
        /// (or within 1.2 m of) an edge.
        /// </summary>
        private static void Walls(ref int n, RoomMark r, float k)
        {
            Quaternion rot = Quaternion.Euler(0f, r.Yaw, 0f);
            Quaternion inv = Quaternion.Inverse(rot);
            float hx = r.Size.x * 0.5f;
            float hz = r.Size.y * 0.5f;
            // Each door removes 1.4 m on both sides of where it projects onto an edge, leaving a
            // 2.8 m opening.
            float gap = 1.4f;
            float px = Tunables.Of("crumb.wall");

            // Corner pairs in room space, with y standing for local z; the four edges run
            // clockwise around the room.
            var edges = new (Vector2 from, Vector2 to)[]
            {
                (new Vector2(-hx, hz), new Vector2(hx, hz)),
                (new Vector2(hx, -hz), new Vector2(-hx, -hz)),
                (new Vector2(-hx, -hz), new Vector2(-hx, hz)),
                (new Vector2(hx, hz), new Vector2(hx, -hz))
            };

            foreach (var edge in edges)
            {
                Vector2 start = edge.from;
                Vector2 dir = edge.to - start;
                float len = dir.magnitude;
                if (len < 0.01f) continue;
                dir /= len;

                var cuts = new List<float>();
                foreach (var door in r.Doors)
                {
                    Vector3 local = inv * (door - r.Pos);
                    Vector2 rel = new Vector2(local.x, local.z) - start;
                    float along = Vector2.Dot(rel, dir);
                    // The cross product gives the door's distance from the edge line; it must be
                    // under 1.2 m, projecting at most 0.5 m past either end.
                    if (Mathf.Abs(dir.x * rel.y - dir.y * rel.x) < 1.2f && along > -0.5f && along < len + 0.5f)
                        cuts.Add(along);
                }
                // Sorted so the spans between doors are cut in order from the edge's start.
                cuts.Sort();

                // Example: a 10 m edge with one door at 4 m draws 0–2.6 and 5.4–10. Doors closer
                // than 2.8 m give a span of negative length, which Seg drops, and Max keeps from
                // from moving back.
                float from = 0f;
                foreach (float cut in cuts)
                {
                    Seg(ref n, r, rot, start, dir, from, cut - gap, k, px);
                    from = Mathf.Max(from, cut + gap);
                }
                Seg(ref n, r, rot, start, dir, from, len, k, px);
            }
        }

        /// <summary>
        /// Spans under 0.2 m are skipped. The span's midpoint and direction are turned back to
        /// world space, so the bar's angle comes from world XZ, matching how room fills are placed.
        /// </summary>
        private static void Seg(ref int n, RoomMark r, Quaternion rot, Vector2 a, Vector2 dir, float s0, float s1, float k, float px)
        {
            if (s1 - s0 < 0.2f) return;
            Vector2 mid = a + dir * ((s0 + s1) * 0.5f);
            Vector3 worldMid = rot * new Vector3(mid.x, 0f, mid.y) + r.Pos;
            Vector3 worldDir = rot * new Vector3(dir.x, 0f, dir.y);
            float angle = Mathf.Atan2(worldDir.z, worldDir.x) * Mathf.Rad2Deg;
            Piece(ref n, null, WallColor, new Vector2(worldMid.x, worldMid.z) * k, new Vector2((s1 - s0) * k, px), angle);
        }

        /// <summary>
        /// Rebuilds every piece for rooms on the floor at height y, in layers: fills, walls, open
        /// doorways, stairs, exit and its arrow. Later layers take higher pool indices and so draw
        /// on top. Clears Dirty and stamps DrawnAt for the postfix's redraw check.
        /// </summary>
        private static void Redraw(Memory m, float y)
        {
            float scale = Tunables.Of("crumb.scale");
            float floor = Tunables.Of("crumb.floor");
            float icon = Tunables.Of("crumb.icon");
            int n = 0;

            // Loaded on first use; if a load comes back null it is retried on the next redraw, and
            // that icon is skipped meanwhile.
            if (exitIcon == null)
                exitIcon = UiKit.LoadSprite("PassiveTree.map.sight-dungeon-exit.png", 100f, null);
            if (stairsIcon == null)
                stairsIcon = UiKit.LoadSprite("PassiveTree.map.sight-dungeon-stairs.png", 100f, null);

            var level = new List<RoomMark>();
            foreach (var r in m.Rooms.Values)
            {
                if (OnFloor(r, y)) level.Add(r);
            }

            foreach (var r in level)
            {
                Color fill = r.Fill ?? RoomFill;
                // Rooms only known from a source are drawn translucent and get no walls or
                // doorways.
                if (r.Known) fill.a = 0.55f;
                // Negative yaw because a UI rotation about z turns the other way from a yaw about
                // y.
                Piece(ref n, null, fill, new Vector2(r.Pos.x, r.Pos.z) * scale, r.Size * scale, -r.Yaw);
            }

            foreach (var r in level)
            {
                if (!r.Known) Walls(ref n, r, scale);
            }

            // Doorways that no other visited room shares lead somewhere unexplored.
            foreach (var r in level)
            {
                if (r.Known) continue;
                foreach (var door in r.Doors)
                {
                    // Doors more than 1.5 × crumb.floor from the player's height are skipped, so a
                    // tall room's doors on another level aren't marked on this one.
                    if (Mathf.Abs(door.y - y) > floor * 1.5f) continue;
                    bool shared = false;
                    // Searches every visited room, not just this floor; a door within 1 m of
                    // another visited room's door counts as an explored shared doorway and is left
                    // unmarked.
                    foreach (var other in m.Rooms.Values)
                    {
                        if (other == r || other.Known) continue;
                        foreach (var od in other.Doors)
                        {
                            if ((od - door).sqrMagnitude < 1f)
                            {
                                shared = true;
                                break;
                            }
                        }
                        if (shared) break;
                    }
                    if (!shared)
                        Piece(ref n, null, Door, new Vector2(door.x, door.z) * scale, new Vector2(2.2f, 2.2f) * scale, 45f);
                }
            }

            foreach (var r in level)
            {
                // The stairs icon has a fixed UI size that doesn't scale with the map.
                if (r.Stairs && stairsIcon != null)
                    Piece(ref n, stairsIcon, Color.white, new Vector2(r.Pos.x, r.Pos.z) * scale, new Vector2(icon, icon), 0f);
            }

            if (m.Exit.HasValue)
            {
                Vector3 exit = m.Exit.Value;
                Vector2 at = new Vector2(exit.x, exit.z) * scale;
                if (exitIcon != null)
                    Piece(ref n, exitIcon, Color.white, at, new Vector2(icon, icon) * 1.15f, 0f);

                // Example: crumb.floor 3, exit at y 20, player at y 10 → dy 10 > 3 → ▲; within 3 m
                // of the player's height no arrow is drawn.
                float dy = exit.y - y;
                if (Mathf.Abs(dy) > floor)
                {
                    // A clear piece serves as a holder; its TextMeshPro child is made on first use
                    // and stays with that pooled piece afterwards.
                    Image holder = Piece(ref n, null, Color.clear, at + new Vector2(icon * 0.8f, icon * 0.35f), new Vector2(icon * 0.7f, icon * 0.7f), 0f);
                    var label = holder.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label == null)
                    {
                        label = UiKit.Text(holder.transform, "Arrow", "", 18f, Door, TextAlignmentOptions.Center, false);
                        label.raycastTarget = false;
                        UiKit.Stretch(label.gameObject, 0f, 0f, 0f, 0f);
                    }
                    label.gameObject.SetActive(true);
                    label.text = dy > 0f ? "▲" : "▼";
                }
            }

            // Pieces left over from a larger earlier drawing are hidden.
            for (int i = n; i < pool.Count; i++)
                pool[i].gameObject.SetActive(false);

            m.Dirty = false;
            m.DrawnAt = y;
        }

        /// <summary>
        /// Diagnostics: {layer active, visited rooms, rooms only known from a
        /// source, active pieces}.
        /// </summary>
        internal static (bool active, int marks, int pieces, int rows) Probe()
        {
            int marks = 0, known = 0;
            if (memory.TryGetValue(current, out var m))
            {
                // Marks still flagged Known count as source-only; the rest count as visited.
                foreach (var r in m.Rooms.Values) { if (r.Known) known++; else marks++; }
            }
            int pieces = 0;
            foreach (var p in pool) if (p != null && p.gameObject.activeSelf) pieces++;
            return (layer != null && layer.activeInHierarchy, marks, known, pieces);
        }

        /// <summary>
        /// Remembered copy of a Shape: Bottom is derived from the centre and Height, and Known
        /// marks a room seen only through a source and not yet entered.
        /// </summary>
        private sealed class RoomMark
        {
            public Vector3 Pos;
            public float Yaw;
            public Vector2 Size;
            public float Bottom;
            public float Height;
            public bool Stairs;
            public bool Known;
            public Color? Fill;
            public List<Vector3> Doors = new List<Vector3>();
        }

        /// <summary>
        /// Per-zone state: LeftAt is -1 while the zone is current and otherwise the real time it
        /// was left; DrawnAt starts NaN, so the first update always draws.
        /// </summary>
        private sealed class Memory
        {
            public Vector3? Exit;
            public readonly Dictionary<int, RoomMark> Rooms = new Dictionary<int, RoomMark>();
            public float LeftAt = -1f;
            public bool Dirty = true;
            public float DrawnAt = float.NaN;
        }

        /// <summary>
        /// Room outline from a source or the vanilla scan: Pos is the centre, Size is the extent
        /// along local x and local z, and Height defaults to 8. Known asks Visit to remember the
        /// room before it is entered.
        /// </summary>
        public sealed class Shape
        {
            public int Id;
            public Vector3 Pos;
            public float Yaw;
            public Vector2 Size;
            public bool Entrance;
            public bool Known;
            public Color? Fill;
            public float Height = 8f;
            public List<Vector3> Doors = new List<Vector3>();
        }

        /// <summary>
        /// Layout given by a source: Key selects the memory, and Exit, when set, replaces the
        /// teleport search.
        /// </summary>
        public sealed class Site
        {
            public Vector2s Key;
            public Vector3? Exit;
            public List<Shape> Shapes = new List<Shape>();
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Minimap_Update
        {
            private static void Postfix(Minimap __instance)
            {
                Player player = Player.m_localPlayer;
                // Leaving the interior, losing the stat or losing the player all take the inactive
                // path below.
                bool active = player != null && Has(Stat.Breadcrumbs) && player.InInterior();
                float now = Time.realtimeSinceStartup;

                if (!active)
                {
                    // LeftAt is stamped only on the first inactive update after an active one,
                    // since inside is cleared right after.
                    if (inside && memory.TryGetValue(current, out var left))
                        left.LeftAt = now;
                    inside = false;
                    if (layer != null && layer.activeSelf)
                        layer.SetActive(false);

                    List<Vector2s> stale = null;
                    foreach (var kv in memory)
                    {
                        // Expired keys are gathered first and removed after the loop, because a
                        // Dictionary can't be changed while it is being enumerated.
                        if (kv.Value.LeftAt >= 0f && now - kv.Value.LeftAt > Tunables.Of("crumb.forget"))
                        {
                            if (stale == null) stale = new List<Vector2s>();
                            stale.Add(kv.Key);
                        }
                    }
                    if (stale != null)
                    {
                        foreach (var key in stale) memory.Remove(key);
                    }
                    return;
                }

                Ensure(__instance);
                if (layer == null) return;

                Vector3 pos = player.transform.position;
                Site site = null;
                // The site is read at most every 0.25 s; between reads site stays null and siteKey
                // keeps the last zone.
                if (Time.time >= nextVisit)
                {
                    site = SiteAt(pos);
                    siteKey = site != null ? site.Key : ZoneSystem.GetZone(pos);
                }
                current = siteKey;
                inside = true;

                if (!memory.TryGetValue(current, out var mem))
                    memory[current] = mem = new Memory();

                // Coming back to a remembered zone clears its leave stamp and forces a fresh
                // drawing.
                if (mem.LeftAt >= 0f)
                {
                    mem.LeftAt = -1f;
                    mem.Dirty = true;
                }
                if (!layer.activeSelf)
                {
                    layer.SetActive(true);
                    mem.Dirty = true;
                }

                // True exactly on updates where the site was read, even if it came back null, so
                // FindExit can still fall back to teleports.
                if (site != null || Time.time >= nextVisit)
                {
                    nextVisit = Time.time + 0.25f;
                    Visit(mem, pos, site);
                    FindExit(mem, pos, site);
                }

                // Redraws when something changed, on the first drawing, or when the player's
                // height moves more than 1 m from the last drawn floor.
                if (mem.Dirty || float.IsNaN(mem.DrawnAt) || Mathf.Abs(pos.y - mem.DrawnAt) > 1f)
                    Redraw(mem, pos.y);

                float scale = Tunables.Of("crumb.scale");
                // Moves World opposite to the player so the player's scaled position lands at the
                // panel centre.
                world.anchoredPosition = -new Vector2(pos.x, pos.z) * scale;
                // Turns the marker opposite to yaw, matching how room fills are rotated.
                arrow.localRotation = Quaternion.Euler(0f, 0f, -player.transform.eulerAngles.y);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            /// <summary>
            /// Runs as the scene is torn down. The layer is destroyed along with its pooled
            /// children, so the pool is emptied instead of keeping references to them; Ensure
            /// rebuilds everything on the next active update.
            /// </summary>
            private static void Prefix()
            {
                memory.Clear();
                inside = false;
                if (layer != null) Object.Destroy(layer);
                layer = null;
                pool.Clear();
            }
        }
    }
}
