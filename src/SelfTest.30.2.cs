using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // what is actually between the viewer and the new door, found live: nearby renderers plus anything
        // whose bounds the camera ray passes through, so the camera is asked, not assumed
        private static List<Renderer> ClearView(Transform gate, Vector3 cam, Vector3 door)
        {
            var hid = new List<Renderer>();
            var toGate = door - cam;
            var dist = toGate.magnitude;
            var lineOfSight = new Ray(cam, toGate / dist);
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r.transform.IsChildOf(gate)) continue;          // our own stone
                if (r is ParticleSystemRenderer) continue;
                // the terrain is left as it is
                if (r.GetComponentInParent<Heightmap>() != null) continue;
                var b = r.bounds;
                // Only boxes whose centre lies within 90 m of the camera are looked at, which
                // keeps the scan local.
                if ((b.center - cam).sqrMagnitude > 90f * 90f) continue;
                // A box only counts as in the line if the ray reaches it more than 1 m before the
                // door. Objects right at the door, such as its surround, stay visible.
                bool inLine = b.IntersectRay(lineOfSight, out var lineToBox) && lineToBox < dist - 1f;
                // Renderers within 2.5 m of the camera are hidden even when off the line, since
                // they can fill the near edge of the frame.
                bool around = b.SqrDistance(cam) < 2.5f * 2.5f;
                if (inLine || around)
                {
                    // The renderer is only disabled, not destroyed, so Restore can switch it back
                    // on. Callers must pass the returned list to Restore.
                    r.enabled = false;
                    hid.Add(r);
                }
            }
            if (hid.Count > 0)
                Line("    hidden in front of the door: " + string.Join(AgComma, hid.Select(r => r.name).Distinct().Take(8)) + (hid.Count > 8 ? " ..." : "") + $" ({hid.Count})");
            return hid;
        }

        private static void Restore(List<Renderer> hid)
        {
            if (hid == null) return;
            // Entries destroyed in the meantime compare equal to null and are skipped.
            foreach (var r in hid) if (r != null) r.enabled = true;
        }

        private static void ShowMessages(bool on)
        {
            var mh = MessageHud.instance;
            if (mh == null) return;
            if (mh.m_messageText != null) mh.m_messageText.gameObject.SetActive(on);
            if (mh.m_messageCenterText != null) mh.m_messageCenterText.gameObject.SetActive(on);
            // The stinger is only switched off, never back on, so calling with on=true leaves it
            // hidden.
            if (mh.m_biomeFoundStinger != null && !on) mh.m_biomeFoundStinger.SetActive(false);
        }

        /// <summary>A point on the incoming side of the door that is open ground, not too close to the floor,
        /// does not take the camera into a wall, and from which the door is not blocked by anything in front
        /// of it. Starts at the wanted spot and, if that fails, sweeps further out to either side and higher.</summary>
        private static Vector3? FreeCamera(Transform gate, BoxCollider own, Vector3 want, Vector3 look, Vector3 door, out string why)
        {
            if (camMask == 0) camMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            var horizontal = want - look;
            // Candidates are tried in order of height, then outward scale, then yaw. The first
            // free point wins, so lower and nearer spots are always preferred over higher ones.
            foreach (var height in new[] { 0f, 2f, 4f, 7f, 10f })
            foreach (var scale in new[] { 1f, ArenaFlat, 1.45f, 1.75f, 2.1f })
            foreach (var yaw in new[] { 0f, 12f, -12f, 25f, -25f, SweepRadius, -40f })
            {
                // The offset is scaled only horizontally. Its vertical part and the look point
                // stay fixed, so the camera moves out on the same arc around the door.
                var rel = look + Quaternion.Euler(0f, yaw, 0f) * new Vector3(horizontal.x * scale, horizontal.y, horizontal.z * scale) + Vector3.up * height;
                var pt = gate.position + gate.rotation * rel;
                // The ground check only applies where a ground height is known. Elsewhere the
                // point goes on to the physics tests.
                if (ZoneSystem.instance.GetGroundHeight(pt, out var g) && pt.y < g + ArenaFlat) continue;   // too close to the ground
                if (Physics.CheckSphere(pt, 0.4f, camMask, QueryTriggerInteraction.Ignore)) continue;
                var toDoor = door - pt; var len = toDoor.magnitude;
                bool ledBy = false;
                foreach (var h in Physics.RaycastAll(pt, toDoor / len, len, camMask, QueryTriggerInteraction.Ignore))
                    if (h.collider != own && h.distance < len - ArenaFlat) { ledBy = true; break; }
                if (ledBy) continue;
                why = (height == 0f && scale == 1f && yaw == 0f ? "as agreed " : "moved to ") + $"({rel.x:0.0}, {rel.y:0.0}, {rel.z:0.0})"
                    + (height == 0f && scale == 1f && yaw == 0f ? "" : $" (arc {yaw:+0;-0}°, x{scale:0.00} out, +{height:0} m up)");
                return pt;
            }
            why = "no free spot within the arc";
            return null;
        }

        /// <summary>Is this one door on the picture, and does it stand out from what is around it? The
        /// screenshot is the ground truth that the door is there at all. The brightness spread of the whole
        /// frame is checked first, then the door's inside against the ring around it.</summary>
        private static string DoorSeen(Camera cam, Texture2D tex, Transform gate, Vector3 centre, Vector3 size, float yaw)
        {
            var rot = gate.rotation * Quaternion.Euler(0f, yaw, 0f);
            var left = 1f; var right = 0f; var bottom = 1f; var top = 0f;
            foreach (var c in new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(-1f, 1f), new Vector2(1f, 1f) })
            {
                // The corners are placed with the gate's rotation plus the extra yaw, then offset
                // from the door centre, which is in gate-local space.
                var p = gate.position + gate.rotation * centre + rot * new Vector3(c.x * size.x / 2f, c.y * size.y / 2f, 0f);
                var v = cam.WorldToViewportPoint(p);
                // Every corner must lie in front of the camera (z > 0) and inside the viewport.
                // One corner outside the frame rejects the whole door, because the brightness
                // comparison depends on the full box.
                if (v.z <= 0f || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f)
                    return $"the door is off the frame (corner at {v.x:0.00}, {v.y:0.00}, depth {v.z:0.0})";
                left = Mathf.Min(left, v.x); right = Mathf.Max(right, v.x);
                bottom = Mathf.Min(bottom, v.y); top = Mathf.Max(top, v.y);
            }
            int w = tex.width, h = tex.height;
            var px = tex.GetPixels();
            // every 61st value rather than 64: the width and height are powers of two, so stepping by a multiple
            // of a power of two would keep sampling the same column of the image
            double sum = 0, sum2 = 0; int nn = 0;
            // Sampling every 61st pixel keeps the cost low. The frame mean and spread are taken
            // from those samples only.
            for (int k = 0; k < px.Length; k += 61) { float lk = Luma(px[k]); sum += lk; sum2 += lk * lk; nn++; }
            var mean = sum / nn;
            // Rounding can make sum2/nn - mean² a little below zero when the frame is uniform, so
            // it is clamped before the square root.
            var spread = Math.Sqrt(Math.Max(0, sum2 / nn - mean * mean));
            // A frame with almost no brightness spread has nothing to compare, so it fails here
            // before the door regions are measured.
            if (spread < 0.05) return $"the frame is one texture (brightness spread {spread:0.000})";
            var cx = (left + right) / 2; var cy = (bottom + top) / 2;
            var halfW = (right - left) / 2; var halfH = (top - bottom) / 2;
            var inner = Ring(cx - halfW * 0.6f, cx + halfW * 0.6f, cy - halfH * 0.6f, cy + halfH * 0.6f, false, 0f, 1f, 0f, 1f);
            // The outer ring covers 1.8 half-widths and 1.6 half-heights and leaves out 1.1 of
            // each. That keeps the door frame's own edge out of both the inside and the ring.
            var around = Ring(cx - halfW * 1.8f, cx + halfW * 1.8f, cy - halfH * 1.6f, cy + halfH * 1.6f, true, cx - halfW * 1.1f, cx + halfW * 1.1f, cy - halfH * 1.1f, cy + halfH * 1.1f);
            // The door counts as seen only when the mean brightness of its inside and of the ring
            // differ by at least 0.025.
            if (Mathf.Abs(inner - around) < 0.025f)
                return $"the door does not stand out (inside {inner:0.000}, around {around:0.000})";
            Line($"    door on the frame: {(right - left) * 100f:0}% x {(top - bottom) * 100f:0}% of it, inside {inner:0.000} vs around {around:0.000}, frame spread {spread:0.000}");
            return null;
        }

        private static void HmPurgeMine(Player p)
        {
            try
            {
                var pid = p.GetPlayerID();
                int removed = 0;
                var zdos = new List<ZDO>();
                int index = 0;
                // The iterative call is repeated until it reports done. The index carries its
                // position between calls, and results build up in zdos.
                while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallMapRun", zdos, ref index)) { }
                foreach (var zdo in zdos)
                {
                    if (!HallMapRun.Ids(zdo.GetString("hm.party", "")).Contains(pid)
                        && !zdo.GetString("hm.names", "").Contains(pid.ToString(CultureInfo.InvariantCulture))) continue;
                    // Ownership is taken before the record is changed or destroyed.
                    if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                    HallMapRun.RemoveLive(zdo);
                    var view = ZNetScene.instance.FindInstance(zdo);
                    // A record with a live object is removed through the scene, which destroys its
                    // ZDO along with it. Without one, the ZDO is destroyed directly.
                    if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                    else ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
                if (removed > 0) Line($"  removed {removed} earlier room-map record(s) of this character");
            }
            catch (Exception e)
            {
                Line("  ! purge: " + e.Message);
            }
        }

        private static void HmCleanup()
        {
            try
            {
                int removed = 0;
                foreach (var id in hmTestMaps)
                {
                    var zdo = HallMapDemo.FindRecord(id);
                    if (zdo == null) continue;
                    if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                    HallMapRun.RemoveLive(zdo);
                    var view = ZNetScene.instance.FindInstance(zdo);
                    if (view != null) ZNetScene.instance.Destroy(view.gameObject);
                    else ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
                // The list is cleared even for ids whose record was already gone, so a later
                // cleanup does not look for them again.
                hmTestMaps.Clear();
                if (removed > 0) Line($"  cleanup: {removed} test record(s) removed");
            }
            catch (Exception e)
            {
                Line("  ! cleanup: " + e.Message);
            }
        }

        private static (bool, string, int) HmLaunch(HallMap m, long pid)
        {
            bool ok = false;
            string msg = null;
            int calls = 0;
            // The values read after the call only reflect callbacks that ran before ServerLaunch
            // returned. calls shows how many did.
            HallMapRun.ServerLaunch(m, new List<long> { pid }, (success, text) =>
            {
                ok = success;
                msg = text;
                calls++;
            });
            return (ok, msg, calls);
        }

        private static int HmRecords(string mapId)
        {
            var zdos = new List<ZDO>();
            int index = 0;
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative("PoV_HallMapRun", zdos, ref index)) { }
            return zdos.Count(z => z.GetString("hm.mapid", "") == mapId);
        }

        private static HallMap HmRandom(System.Random rng)
        {
            // Width and height are 3 to 8, so w*h is at most 64 and each cell fits one bit of the
            // ulong mask.
            int w = rng.Next(3, 9), h = rng.Next(3, 9);
            var map = new HallMap
            {
                Id = "rnd" + rng.Next(),
                W = w,
                H = h,
                Biome = HallMapDefs.Biomes[rng.Next(7)],
                Level = 300,
                EntryC = rng.Next(w),
                BossC = rng.Next(w),
            };
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                    map.Mask |= 1ul << r * w + c;

            var rooms = HallMapDefs.Rooms;
            var cells = new HashSet<(int, int)>();
            int col = map.EntryC, row = 0;
            // a walk from the entry down towards the boss column
            while (row < h - 2 || col != map.BossC)
            {
                // The walk steps down at random, or always once it is in the boss column, until
                // row h-2, then moves sideways to the boss column. Row h-1 is never added.
                if (row < h - 2 && (col == map.BossC || rng.Next(3) == 0)) row++;
                else col += col < map.BossC ? 1 : -1;
                if (row >= h - 1) break;
                // The entry cell itself is left out of the set.
                if (row != 0 || col != map.EntryC) cells.Add((col, row));
            }
            // a few side rooms off the path
            for (int k = rng.Next(0, 6); k > 0; k--)
            {
                var src = cells.Count > 0 ? cells.ElementAt(rng.Next(cells.Count)) : (map.EntryC, 0);
                var d = HallMap.Delta((Side)rng.Next(4));
                var next = (src.Item1 + d.Item1, src.Item2 + d.Item2);
                // Side rooms must stay on the grid above the last row and must not land on the
                // entry cell. The set drops duplicates.
                if (next.Item1 >= 0 && next.Item1 < w && next.Item2 >= 0 && next.Item2 < h - 1
                    && (next.Item1 != map.EntryC || next.Item2 != 0))
                    cells.Add(next);
            }
            foreach (var (c, r) in cells)
                map.Cells.Add(new MapCell { C = c, R = r, Room = rooms[rng.Next(rooms.Count)].Id });
            return map;
        }
    }
}
