using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // Glow band around enabled-but-unbuilt pieces on the planned-craft tracker. The outlines are in table-panel
    // space, and the band is centred on each simplified outline, half its width on either side.
    //
    // Drawn as a closed strip of quads: two vertices per outline point (one on each side of the outline, offset
    // along the clamped miter), each quad split into two triangles.
    public class CraftPlannedGlow : MaskableGraphic
    {
        public readonly List<Vector2[]> Outlines = new List<Vector2[]>();

        private static readonly Color Gold = new Color(1f, 0.8f, 0.4f, 0.9f);
        private const float Width = 70f;
        private const float Simplify = 14f; // px

        public override Texture mainTexture { get { return UiKit.LinkGlow; } }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            foreach (Vector2[] oRaw in Outlines)
            {
                // With Simplify at 14, any point within 14 px of the chord between kept neighbours
                // is dropped, which cuts the vertex count for dense outlines.
                List<Vector2> o = SimplifyRing(oRaw, Simplify);
                int n = o.Count;
                // Fewer than three points cannot enclose an area, so such outlines draw nothing
                // and add no vertices.
                if (n < 3) continue;
                float width = Width * 0.5f; // half-width on each side of the outline
                // Indices are offset by the vertices already added, so several outlines can share
                // one mesh.
                int baseIdx = vh.currentVertCount;
                for (int i = 0; i < n; i++)
                {
                    Vector2 prev = o[(i - 1 + n) % n], cur = o[i], next = o[(i + 1) % n];
                    Vector2 d0 = (cur - prev).normalized, d1 = (next - cur).normalized;
                    Vector2 nm = d0 + d1;
                    // A 180-degree reversal makes the two directions cancel; fall back to the
                    // incoming direction so Normalize never sees a zero vector.
                    if (nm.sqrMagnitude < 1e-6f) nm = d0;
                    nm.Normalize();
                    Vector2 normal = new Vector2(-nm.y, nm.x);
                    // The dot product is the cosine of half the turn angle, so dividing by it
                    // keeps the band's full width at corners; the 0.5 floor caps the miter at
                    // twice the half-width so spikes stay bounded at turns sharper than 120
                    // degrees.
                    float denom = Mathf.Max(0.5f, Vector2.Dot(normal, new Vector2(-d0.y, d0.x))); // miter length, clamped
                    Vector2 miter = normal / denom * width;
                    // The V coordinate runs 0 to 1 across the band, so the glow texture is sampled
                    // from one edge to the other.
                    vh.AddVert(cur - miter, Gold, new Vector2(0.5f, 0f));
                    vh.AddVert(cur + miter, Gold, new Vector2(0.5f, 1f));
                }
                for (int i = 0; i < n; i++)
                {
                    int a = baseIdx + i * 2, aO = a, aI = a + 1;
                    // Wrapping to index 0 closes the strip, so the last quad joins the first
                    // point.
                    int bIdx = baseIdx + ((i + 1) % n) * 2, bO = bIdx, bI = bIdx + 1;
                    vh.AddTriangle(aO, aI, bI);
                    vh.AddTriangle(aO, bI, bO);
                }
            }
        }

        // Ramer–Douglas–Peucker on a closed ring (iterative, so no stack depth worries): split at the vertex
        // farthest from the first one, simplify each half.
        private static List<Vector2> SimplifyRing(Vector2[] ring, float eps)
        {
            List<Vector2> result = new List<Vector2>();
            int n = ring.Length;
            // Rings of three or fewer points are returned unchanged.
            if (n < 4) { result.AddRange(ring); return result; }
            int anchor = 0;
            float best = -1f;
            for (int i = 1; i < n; i++) { float d = (ring[i] - ring[0]).sqrMagnitude; if (d > best) { best = d; anchor = i; } }
            bool[] keep = new bool[n];
            keep[0] = keep[anchor] = true;
            Mark(ring, 0, anchor, eps, keep);
            // Passing n as the end lets Mark reach back to ring[0] via modulo, covering the
            // closing segment.
            Mark(ring, anchor, n, eps, keep);
            for (int i = 0; i < n; i++) if (keep[i]) result.Add(ring[i]);
            return result;
        }

        private static void Mark(Vector2[] r, int a, int b, float eps, bool[] keep)
        {
            Stack<(int a, int b)> stack = new Stack<(int a, int b)>();
            stack.Push((a, b));
            int n = r.Length;
            while (stack.Count > 0)
            {
                (int from, int to) = stack.Pop();
                // Adjacent indices have no interior point to test.
                if (to - from < 2) continue;
                Vector2 p = r[from], q = r[to % n];
                int worst = -1;
                // Starting at eps means a point is kept only when it lies farther than eps from
                // the chord.
                float worstDist = eps;
                for (int i = from + 1; i < to; i++)
                {
                    Vector2 line = q - p;
                    float len2 = line.sqrMagnitude;
                    // For a zero-length chord t stays 0, so distance is measured to the endpoint
                    // itself.
                    float t = len2 < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(r[i] - p, line) / len2);
                    float dist = (r[i] - (p + line * t)).magnitude;
                    if (dist > worstDist) { worstDist = dist; worst = i; }
                }
                if (worst < 0) continue;
                keep[worst] = true;
                stack.Push((from, worst));
                stack.Push((worst, to));
            }
        }
    }
}
