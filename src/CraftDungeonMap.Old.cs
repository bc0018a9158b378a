using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>Breadcrumbs turned into a minimap of the dungeon you are standing in. While
    /// you are inside one, a layer over the small map draws the rooms you have walked, their
    /// doors, the stairs, the exit, and an arrow for where you are. Step out and the layer
    /// is hidden again.</summary>
    public static class CraftDungeonMap
    {
        /// <summary>One room in world space, taken from its Room component.</summary>
        private sealed class RoomMark
        {
            public Vector3 Pos;
            public float Yaw;
            public Vector2 Size;       //(xz)
            public float Bottom;       //bottom of the room's box
            public float Height;
            public bool Stairs;
            public List<Vector3> Doors = new List<Vector3>();
        }

        /// <summary>What is remembered per dungeon instance, keyed by its zone.</summary>
        private sealed class Memory
        {
            public Vector3? Exit;                       //where the exit is
            public readonly Dictionary<int, RoomMark> Rooms = new Dictionary<int, RoomMark>();
            public float LeftAt = -1f;
            public bool Dirty = true;                   //a new room or exit since the last draw
            public float DrawnAt = float.NaN;           //the floor height we last drew
        }

        //current zone, and whether we are inside a dungeon at all
        private static Vector2s current;
        private static bool inside;
        //the generator currently in range, and when we may look again
        private static DungeonGenerator roomsOf;
        private static float roomsAt;
        private static Room[] rooms = new Room[0];
        //how long a "what is here" answer stays good
        private const float RoomTtl = 3f;
        private static void RefreshRooms(Vector3 me)
        {
            // The cache answer holds for RoomTtl seconds, but a null generator is looked up again
            // on every call, so walking into a dungeon is noticed at once.
            if (Time.time < roomsAt && roomsOf != null) return;
            roomsAt = Time.time + RoomTtl;

            //the nearest dungeon generator on about our level and within reach is the
            //dungeon we are standing in
            DungeonGenerator dg = null;
            float best = float.MaxValue;
            foreach (DungeonGenerator cand in Registry.Live(Registry.Dungeons, genBuf))
            {
                Vector3 g = cand.transform.position;
                // Dungeon interiors sit far above the terrain, so a generator more than 400 m
                // above or below us belongs to another dungeon, not this one.
                if (Mathf.Abs(g.y - me.y) > 400f) continue;
                float d = Utils.DistanceXZ(g, me);
                if (d < best && d < 200f) { best = d; dg = cand; }
            }
            roomsOf = dg;
            // Inactive rooms are included, so rooms that are switched off still count for
            // containment and drawing.
            rooms = dg != null ? dg.GetComponentsInChildren<Room>(true) : new Room[0];
        }

        /// <summary>Whether a point lies in the room's box, with a little slack.</summary>
        private static bool Contains(Room r, Vector3 p)
        {
            // Rotating the offset back into room space lets an axis-aligned box test serve rooms
            // at any yaw.
            Vector3 local = Quaternion.Inverse(r.transform.rotation) * (p - r.transform.position);
            // The 0.3 m side slack keeps a player in a doorway counted in the room, and the 2 m
            // vertical slack covers jumping and uneven floors.
            return Mathf.Abs(local.x) <= r.m_size.x * 0.5f + 0.3f
                && Mathf.Abs(local.z) <= r.m_size.z * 0.5f + 0.3f
                && Mathf.Abs(local.y) <= r.m_size.y * 0.5f + 2f;
        }

        /// <summary>The nearest teleport on about our level that does not lead up into the
        /// dungeon interiors is the way out.</summary>
        private static void FindExit(Memory m, Vector3 me)
        {
            // The exit is found once per memory and kept until that memory is dropped.
            if (m.Exit.HasValue) return;
            float best = float.MaxValue;
            foreach (Teleport t in Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
            {
                if (t == null || Mathf.Abs(t.transform.position.y - me.y) > 150f) continue;
                // A teleport whose target lies above 3000 m leads into dungeon interiors, not out,
                // so it is skipped.
                if (t.m_targetPoint != null && t.m_targetPoint.transform.position.y > 3000f) continue;
                // Squared distance is enough for finding the nearest one and avoids a square root.
                float d = (t.transform.position - me).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    m.Exit = t.transform.position;
                }
            }
        }

        /// <summary>Remembers every room we are standing in, with its doors.</summary>
        private static void Visit(Memory m, Vector3 me)
        {
            foreach (Room room in rooms)
            {
                if (room == null || !Contains(room, me)) continue;
                int id = room.GetInstanceID();
                // A room already remembered keeps its first snapshot, so only new rooms mark the
                // drawing dirty.
                if (m.Rooms.ContainsKey(id)) continue;

                Vector3 pos = room.transform.position;
                RoomMark mark = new RoomMark
                {
                    Pos = pos,
                    Yaw = room.transform.eulerAngles.y,
                    Size = new Vector2(room.m_size.x, room.m_size.z),
                    Bottom = pos.y - room.m_size.y * 0.5f,
                    Height = room.m_size.y
                };
                foreach (RoomConnection door in room.GetComponentsInChildren<RoomConnection>(true))
                    if (door != null) mark.Doors.Add(door.transform.position);

                //a room whose doors lie far apart in height is a stairwell
                float low = float.MaxValue, high = float.MinValue;
                foreach (Vector3 d in mark.Doors)
                {
                    low = Mathf.Min(low, d.y);
                    high = Mathf.Max(high, d.y);
                }
                // Entrance rooms are never stairs, and a room with zero or one door leaves low and
                // high at their sentinels, so the count check must run before the height test.
                mark.Stairs = !room.m_entrance && mark.Doors.Count > 1 && high - low >= Tunables.Of("crumb.stairs");

                m.Rooms[id] = mark;
                m.Dirty = true;
            }
        }

        /// <summary>The local player's stats.</summary>
        private static StatSet S => Progress.Current?.Stats;
        /// <summary>
        /// With no progress or no stats, every stat counts as not owned.
        /// </summary>
        private static bool Has(Stat s) => S?.Has(s) ?? false;

        //buffer for the live dungeon generators
        private static readonly List<DungeonGenerator> genBuf = new List<DungeonGenerator>();
        //what we remember of each dungeon, by zone
        private static readonly Dictionary<Vector2s, Memory> memory = new Dictionary<Vector2s, Memory>();
        /// <summary>Whether height y lies within the room's floor range.</summary>
        private static bool OnFloor(RoomMark r, float y)
        {
            float stand = Tunables.Of("crumb.floor");
            // A room is on the floor from `stand` below its bottom to its full height above, never
            // less than `stand`; with stand 3, a 2 m high room at bottom 10 covers 7 to 13.
            return y >= r.Bottom - stand && y <= r.Bottom + Mathf.Max(r.Height, stand);
        }

        //ours, on their own layer next to the map's so the map's own pieces are untouched
        private static GameObject layer;
        private static RectTransform world;
        private static RectTransform arrow;
        private static readonly List<Image> pool = new List<Image>();

        private static readonly Color Paper = new Color(0.16f, 0.14f, 0.11f, 0.97f);
        private static readonly Color RoomFill = new Color(0.62f, 0.56f, 0.44f);
        private static readonly Color WallColor = new Color(0.93f, 0.86f, 0.70f);
        private static readonly Color Door = new Color(0.95f, 0.78f, 0.35f);

        //icons for the way out and the stairs
        private static Sprite exitIcon, stairsIcon;
        private static float nextVisit;

        /// <summary>Shows the dungeon layer while inside a dungeon and hides it outside.</summary>
        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class Minimap_Update
        {
            private static void Postfix(Minimap __instance)
            {
                Player me = Player.m_localPlayer;
                bool inDungeon = me != null && Has(Stat.Breadcrumbs) && me.InInterior();

                if (!inDungeon)
                {
                    // Only the dungeon just left gets a leave time; memories with LeftAt -1 are
                    // still in use and are never forgotten.
                    if (inside && memory.TryGetValue(current, out Memory gone)) gone.LeftAt = Time.realtimeSinceStartup;
                    inside = false;
                    if (layer != null && layer.activeSelf) layer.SetActive(false);
                    //shed old markings, so a stale exit cannot greet the next entrance
                    float now = Time.realtimeSinceStartup;
                    List<Vector2s> stale = null;
                    foreach (KeyValuePair<Vector2s, Memory> kv in memory)
                        if (kv.Value.LeftAt >= 0f && now - kv.Value.LeftAt > Tunables.Of("crumb.forget"))
                            (stale ?? (stale = new List<Vector2s>())).Add(kv.Key);
                    if (stale != null) foreach (Vector2s k in stale) memory.Remove(k);
                    return;
                }
                Ensure(__instance);
                if (layer == null) return;

                Vector3 p = me.transform.position;
                if (!inside) current = ZoneSystem.GetZone(p);
                inside = true;
                if (!memory.TryGetValue(current, out Memory m)) memory[current] = m = new Memory();
                // Coming back before it was forgotten keeps the rooms but forces a redraw.
                if (m.LeftAt >= 0f) { m.LeftAt = -1f; m.Dirty = true; }
                // The layer may have been hidden while the pieces went stale, so showing it again
                // forces a redraw.
                if (!layer.activeSelf) { layer.SetActive(true); m.Dirty = true; }

                if (Time.time >= nextVisit)
                {
                    nextVisit = Time.time + 0.25f;  //four looks a second; we walk slowly
                    RefreshRooms(p);
                    Visit(m, p);
                    FindExit(m, p);
                }
                // The drawing is per floor, so moving more than 1 m vertically redraws against the
                // new height.
                if (m.Dirty || float.IsNaN(m.DrawnAt) || Mathf.Abs(p.y - m.DrawnAt) > 1f)
                    Redraw(m, p.y);

                //the drawing slides under the fixed arrow, and the arrow turns with you
                float scale = Tunables.Of("crumb.scale");
                // The world is offset by minus our position, so we always sit at the layer's
                // centre where the arrow is.
                world.anchoredPosition = -new Vector2(p.x, p.z) * scale;
                // Unity yaw turns clockwise while UI z-rotation turns counter-clockwise, hence the
                // negative sign.
                arrow.localRotation = Quaternion.Euler(0, 0, -me.transform.eulerAngles.y);
            }
        }

        /// <summary>Drops everything when the world is left.</summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class Exit
        {
            private static void Prefix()
            {
                // Pooled images belong to the destroyed layer, so the pool is emptied with it.
                memory.Clear();
                inside = false;
                if (layer != null) Object.Destroy(layer);
                layer = null;
                pool.Clear();
            }
        }

        private static void Ensure(Minimap map)
        {
            // The layer is built only once, and not before the small map image exists.
            if (layer != null || map.m_mapImageSmall == null) return;
            //copy the small map's own window, with our own background and mask
            RectTransform src = map.m_mapImageSmall.rectTransform;
            layer = new GameObject("PT_DungeonMap", typeof(RectTransform));
            RectTransform l = (RectTransform)layer.transform;
            l.SetParent(src.parent, false);
            l.anchorMin = src.anchorMin; l.anchorMax = src.anchorMax;
            l.pivot = src.pivot; l.anchoredPosition = src.anchoredPosition;
            l.sizeDelta = src.sizeDelta; l.localScale = src.localScale;
            // As the last sibling the layer draws over the small map.
            l.SetAsLastSibling();

            Image bg = layer.AddComponent<Image>();
            bg.color = Paper;
            bg.raycastTarget = false;
            layer.AddComponent<RectMask2D>();   //the dungeon stays inside the window

            //a world that slides under a fixed frame
            Vector2 half = new Vector2(0.5f, 0.5f);
            GameObject w = new GameObject("World", typeof(RectTransform));
            world = (RectTransform)w.transform;
            world.SetParent(l, false);
            world.anchorMin = half; world.anchorMax = half;
            world.sizeDelta = Vector2.zero;

            //the map's own player marker lends its look to the arrow
            Image markerSrc = map.m_largeMarker != null ? map.m_largeMarker.GetComponent<Image>()
                                                        : map.m_smallMarker?.GetComponent<Image>();

            GameObject a = new GameObject("Me", typeof(RectTransform));
            arrow = (RectTransform)a.transform;
            arrow.SetParent(l, false);
            arrow.anchorMin = half; arrow.anchorMax = half;
            arrow.sizeDelta = new Vector2(24f, 24f);
            Image ai = a.AddComponent<Image>();
            ai.raycastTarget = false;
            ai.preserveAspect = true;
            if (markerSrc != null) { ai.sprite = markerSrc.sprite; ai.color = markerSrc.color; }
            else ai.color = Door;

            // The layer starts hidden; the update patch shows it and forces the first draw.
            layer.SetActive(false);
        }

        private static Image Take(int i)
        {
            // The pool only grows; pieces past the current draw are hidden, never destroyed.
            while (pool.Count <= i)
            {
                GameObject g = new GameObject("Piece", typeof(RectTransform));
                g.transform.SetParent(world, false);
                Image img = g.AddComponent<Image>();
                img.raycastTarget = false;
                pool.Add(img);
            }
            Image it = pool[i];
            //a reused piece may still carry a caption from its last use; put it away
            TMPro.TextMeshProUGUI old = it.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
            if (old != null) old.gameObject.SetActive(false);
            return it;
        }

        /// <summary>The next pooled image, placed at pos (map units) with the given size and
        /// rotation.</summary>
        private static Image Piece(ref int n, Sprite sprite, Color color, Vector2 pos, Vector2 size, float rot)
        {
            Image img = Take(n++);
            img.gameObject.SetActive(true);
            img.sprite = sprite;
            img.color = color;
            // Plain bars keep their set size; only icons keep their sprite's aspect.
            img.preserveAspect = sprite != null;
            RectTransform t = img.rectTransform;
            Vector2 half = new Vector2(0.5f, 0.5f);
            t.anchorMin = half; t.anchorMax = half;
            t.anchoredPosition = pos;
            t.sizeDelta = size;
            t.localRotation = Quaternion.Euler(0f, 0f, rot);
            return img;
        }

        /// <summary>A room's four walls as thin bars, with a gap at every door on them.
        /// `k` is the world-metres-to-map-units scale the rooms are drawn at.</summary>
        private static void Walls(ref int n, RoomMark r, float k)
        {
            Quaternion rot = Quaternion.Euler(0f, r.Yaw, 0f);
            Quaternion inv = Quaternion.Inverse(rot);
            float hx = r.Size.x * 0.5f, hz = r.Size.y * 0.5f;
            float px = Tunables.Of("crumb.wall");
            //each side's ends
            System.ValueTuple<Vector2, Vector2>[] ws =
            {
                (new Vector2(-hx,  hz), new Vector2( hx,  hz)),
                (new Vector2( hx, -hz), new Vector2(-hx, -hz)),
                (new Vector2(-hx, -hz), new Vector2(-hx,  hz)),
                (new Vector2( hx,  hz), new Vector2( hx, -hz))
            };
            foreach (System.ValueTuple<Vector2, Vector2> w in ws)
            {
                Vector2 a = w.Item1;
                Vector2 d = w.Item2 - a;
                float len = d.magnitude;
                if (len < 0.01f) continue;
                d /= len;
                //doors on this wall, by where along it they are
                List<float> cuts = new List<float>();
                foreach (Vector3 door in r.Doors)
                {
                    // Door positions are taken into room space and then made relative to the
                    // wall's start point a.
                    Vector3 q3 = inv * (door - r.Pos);
                    Vector2 q = new Vector2(q3.x, q3.z) - a;
                    float along = Vector2.Dot(q, d);
                    // The 2D cross product is the door's distance from the wall's line; 1.2 m or
                    // more means it sits on another wall.
                    if (Mathf.Abs(d.x * q.y - d.y * q.x) >= 1.2f) continue; //not on this wall
                    if (along <= -0.5f || along >= len + 0.5f) continue;    //another wall's door
                    cuts.Add(along);
                }
                cuts.Sort();
                float from = 0f;
                foreach (float c in cuts)
                {
                    // For a door 5 m along the wall, this draws from `from` to 3.6 and the next
                    // segment starts at 6.4.
                    Seg(ref n, r, rot, a, d, from, c - 1.4f, k, px);   //1.4 = the hole the door leaves
                    // Max keeps overlapping holes from two close doors from drawing a wall segment
                    // backwards.
                    from = Mathf.Max(from, c + 1.4f);
                }
                Seg(ref n, r, rot, a, d, from, len, k, px);
            }
        }

        /// <summary>One wall segment, in LOCAL room space (x right, z up the page), as a
        /// rotated bar. s0/s1 are the segment's ends along direction d from local point a;
        /// px is the bar's thickness.</summary>
        private static void Seg(ref int n, RoomMark r, Quaternion rot, Vector2 a, Vector2 d, float s0, float s1, float k, float px)
        {
            // This also drops the negative lengths left when a door's hole runs past the wall's
            // start.
            if (s1 - s0 < 0.2f) return;   //hole meets the wall's end: nothing left to draw
            Vector2 mid = a + d * ((s0 + s1) * 0.5f);
            Vector3 wp = rot * new Vector3(mid.x, 0f, mid.y) + r.Pos;
            Vector3 dir = rot * new Vector3(d.x, 0f, d.y);
            // Degrees in the map plane, from the rotated wall direction, giving the bar's z
            // rotation.
            float deg = Mathf.Atan2(dir.z, dir.x) * Mathf.Rad2Deg;
            Piece(ref n, null, WallColor, new Vector2(wp.x, wp.z) * k,
                new Vector2((s1 - s0) * k, px), deg);
        }

        private static void Redraw(Memory m, float y)
        {
            float k = Tunables.Of("crumb.scale");
            float piece = Tunables.Of("crumb.floor");
            float tag = Tunables.Of("crumb.icon");
            int n = 0;

            // Sprites are loaded lazily at first draw and retried on later draws while loading
            // returns null.
            if (exitIcon == null) exitIcon = UiKit.LoadSprite("PassiveTree.map.sight-dungeon-exit.png", 100f);
            if (stairsIcon == null) stairsIcon = UiKit.LoadSprite("PassiveTree.map.sight-dungeon-stairs.png", 100f);

            //only what is AT the floor we are drawing, so a room on the floor above or below
            //does not stain this one
            var up = new List<RoomMark>();
            foreach (RoomMark r in m.Rooms.Values)
                if (OnFloor(r, y)) up.Add(r);

            //each room filled at its own place, size and turn
            foreach (RoomMark r in up)
                Piece(ref n, null, RoomFill, new Vector2(r.Pos.x, r.Pos.z) * k, r.Size * k, -r.Yaw);

            //walls, with gaps at the doors
            foreach (RoomMark r in up) Walls(ref n, r, k);

            //doors at their true spots, near our height; a door another room also marks is
            //not drawn here
            foreach (RoomMark r in up)
                foreach (Vector3 d in r.Doors)
                {
                    // Only doors within 1.5 times the floor tunable of our height are drawn, so
                    // doors of other floors stay off.
                    if (Mathf.Abs(d.y - y) > piece * 1.5f) continue;
                    bool dup = false;
                    foreach (RoomMark o in m.Rooms.Values)
                        if (o != r) foreach (Vector3 e in o.Doors)
                                if ((e - d).sqrMagnitude < 1f) { dup = true; break; }
                    if (dup) continue;
                    Piece(ref n, null, Door, new Vector2(d.x, d.z) * k, new Vector2(2.2f, 2.2f) * k, 45f);
                }

            //the stairs and the way out as icons, with an arrow saying whether the exit is
            //above or below this floor
            foreach (RoomMark r in up)
                if (r.Stairs && stairsIcon != null)
                    Piece(ref n, stairsIcon, Color.white, new Vector2(r.Pos.x, r.Pos.z) * k,
                        new Vector2(tag, tag), 0f);
            if (m.Exit is Vector3 ex)
            {
                Vector2 ep = new Vector2(ex.x, ex.z) * k;
                if (exitIcon != null)
                    Piece(ref n, exitIcon, Color.white, ep, new Vector2(tag, tag) * 1.15f, 0f);
                float dy = ex.y - y;
                // The up or down mark shows only when the exit is more than one floor tunable
                // above or below.
                if (Mathf.Abs(dy) > piece)
                {
                    // A clear image only carries the caption; Take hides it again when this piece
                    // is reused.
                    Image a = Piece(ref n, null, Color.clear, ep + new Vector2(tag * 0.8f, tag * 0.35f),
                        new Vector2(tag * 0.7f, tag * 0.7f), 0f);
                    TMPro.TextMeshProUGUI t = a.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                    if (t == null)
                    {
                        t = UiKit.Text(a.transform, "Arrow", "", 18f, Door, TMPro.TextAlignmentOptions.Center);
                        t.raycastTarget = false;
                        UiKit.Stretch(t.gameObject, 0, 0, 0, 0);
                    }
                    t.gameObject.SetActive(true);
                    t.text = dy > 0 ? "▲" : "▼";
                }
            }

            // Pieces beyond this draw's count are hidden so they cannot show leftover shapes.
            for (int i = n; i < pool.Count; i++) pool[i].gameObject.SetActive(false);
            m.Dirty = false;
            m.DrawnAt = y;
        }
    }
}
