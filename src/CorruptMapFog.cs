using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// The crimson fog, pinned to the ground. It shares the map image's uvRect and
    /// aspect geometry, so it cannot drift off the ground no matter how the map pans
    /// or zooms.
    ///
    /// Drawn as triangle fans, not quads: a radial fade carried as rings of vertices,
    /// over UVs that are zone-relative.
    public class CorruptMapFog : CorruptMapGraphic
    {
        public override Texture mainTexture
        {
            get
            {
                var fog = UiKit.Zone("crimson-fog", false);
                return fog != null ? fog : base.mainTexture;
            }
        }

        const int Spokes = 96;
        const int Rings = 5;

        // Three blobs each, so at least one fan covers any seam between the others.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!Begin()) return;
            // Without the fog texture nothing is drawn, rather than filling with the default
            // texture.
            if (UiKit.Zone("crimson-fog", false) == null) return;

            float t = Time.unscaledTime;
            foreach (var e in CorruptMap.Active)
            {
                if (!Visible(e)) continue;
                float seed = e.Phase * Mathf.PI * 2f;
                // Pulses of about 1.2% and 1.8% on two of the blobs. The phase offsets them so
                // neighbouring zones don't breathe together.
                float b0 = 1f + 0.012f * Mathf.Sin(t * 1.1423974f + seed);
                float b1 = 1f + 0.018f * Mathf.Sin(t * 0.8726647f + seed * 1.7f);
                Fan(vh, e, 1.04f * b0, (t * 0.35f + e.Phase * 360f) * Mathf.Deg2Rad, new Color(1, 1, 1, 0.68f));
                Fan(vh, e, 1.0711999f * b1, (-t * 0.22f - e.Phase * 360f) * Mathf.Deg2Rad, new Color(1, 1, 1, 0.38f));
                Fan(vh, e, 0.93599993f, (t * 0.12f + e.Phase * 180f) * Mathf.Deg2Rad, new Color(1, 1, 1, 0.30f));
            }
        }

        void Fan(VertexHelper vh, CorruptMap.Entry e, float reach, float spin, Color c)
        {
            Vector2 gc = Gui(e.Line.Center);
            float ppm = PxPerMeter;
            // The fan's indices are offset by the vertices already in the buffer, since all zones
            // share one mesh.
            int ci = vh.currentVertCount;
            vh.AddVert(gc, c, new Vector2(0.5f, 0.5f));

            float cs = Mathf.Cos(spin), sn = Mathf.Sin(spin);
            for (int i = 0; i < Spokes; i++)
            {
                float a = i * Mathf.PI * 2f / Spokes;
                float r = e.Shape.RadiusAt(a) * reach * ppm;
                var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // A per-blob rotation of the texture: one outline, three distinct
                // rim patterns.
                var d = new Vector2(dir.x * cs - dir.y * sn, dir.x * sn + dir.y * cs);
                for (int k = 1; k <= Rings; k++)
                {
                    float frac = k / (float)Rings;
                    // The y extent is corrected for the image aspect against the uv aspect, so a
                    // circle in the world stays a circle on a non-square map.
                    vh.AddVert(gc + new Vector2(dir.x * r * frac, dir.y * r * frac * (size.y / Mathf.Max(1, size.x)) * (uv.width / uv.height)),
                        c, new Vector2(0.5f, 0.5f) + d * 0.5f * frac);
                }
            }

            for (int i = 0; i < Spokes; i++)
            {
                // Each spoke owns Rings vertices in sequence, and the modulo joins the last spoke
                // back to the first.
                int a = ci + 1 + i * Rings, b = ci + 1 + ((i + 1) % Spokes) * Rings;
                vh.AddTriangle(ci, a, b);                                // centre -> first ring
                for (int k = 0; k < Rings - 1; k++)                // the band between rings
                {
                    vh.AddTriangle(a + k, a + k + 1, b + k + 1);
                    vh.AddTriangle(a + k, b + k + 1, b + k);
                }
            }
        }
    }
}
