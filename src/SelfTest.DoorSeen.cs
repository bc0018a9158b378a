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
            // The mean brightness of the frame inside x0..x1, y0..y1 (viewport units), leaving out the box
            // ex0..ex1, ey0..ey1 when cut is set.
            float Ring(float x0, float x1, float y0, float y1, bool cut, float ex0, float ex1, float ey0, float ey1)
            {
                double s = 0; int n = 0;
                int i0 = Mathf.Clamp((int)(x0 * w), 0, w - 1), i1 = Mathf.Clamp((int)(x1 * w), 0, w - 1);
                int j0 = Mathf.Clamp((int)(y0 * h), 0, h - 1), j1 = Mathf.Clamp((int)(y1 * h), 0, h - 1);
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                    {
                        float u = (i + 0.5f) / w, v = (j + 0.5f) / h;
                        if (cut && u >= ex0 && u <= ex1 && v >= ey0 && v <= ey1) continue;
                        s += Luma(px[j * w + i]); n++;
                    }
                return n > 0 ? (float)(s / n) : 0f;
            }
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

        /// <summary>The brightness of one pixel (Rec. 709 weights).</summary>
        private static float Luma(Color c) => 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
    }
}
