using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// A dashed crimson-gold band along the rim of every active corrupted zone. The dashes move
    /// with the runes and leave a gap where each rune sits.
    /// </summary>
    public class CorruptMapRim : CorruptMapGraphic
    {
        static readonly Vector2 Uv = new Vector2(0.5f, 0.5f);

        public override Texture mainTexture
        {
            get
            {
                // Solid, so every dash renders at the same full brightness.
                var s = UiKit.White;
                return s != null ? s.texture : base.mainTexture;
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (!Begin()) return;

            float t = Time.unscaledTime;
            foreach (var e in CorruptMap.Active)
            {
                if (!Visible(e)) continue;
                // One dash between each pair of runes, moving with them.
                int count = CorruptMapRunes.CountOn(e);
                // The rune count is never below ten, so this division is safe and seg is the rune
                // spacing in metres.
                float seg = e.Line.Length / count;
                float pm = PxPerMeter;
                float spin = CorruptMapRunes.Spin(e, t);
                // The gap left around each rune; none when the runes are too small to draw.
                float gap = CorruptMapRunes.Size(e, pm) > 0f ? Mathf.Min(seg * 0.45f, CorruptMapRunes.Size(e, pm) * 0.85f / pm) : 0f;
                for (int i = 0; i < count; i++)
                {
                    float from = spin + i * seg + gap, to = spin + (i + 1) * seg - gap;
                    if (to <= from) continue;
                    // Brightened by the same wave that lights the runes.
                    float gleam = CorruptMapRunes.Sweep(e, t, i, count);
                    // Squaring the wave keeps the colour shift near the peak; at gleam 0.5 the mix
                    // is only 0.15.
                    Color c = Color.Lerp(PortalZone.CrimsonEnergy, PortalZone.CrimsonCore, gleam * gleam * 0.6f);
                    Dash(vh, e, from, to, new Color(c.r, c.g, c.b, 0.6f + 0.4f * gleam), pm);
                }
            }
        }

        // Full width of the band in pixels.
        const float Thick = 2.6f;

        /// <summary>A flat band over [from,to] metres, fading towards both ends.</summary>
        void Dash(VertexHelper vh, CorruptMap.Entry e, float from, float to, Color c, float k)
        {
            // About one step per six pixels of dash, at least two so the end fade has room. A 60
            // px dash gets ten steps.
            int steps = Mathf.Clamp(Mathf.CeilToInt((to - from) * k / 6f), 2, 40);
            int v0 = vh.currentVertCount;
            for (int s = 0; s <= steps; s++)
            {
                Vector2 d;
                var o = Gui(e.Line.Point(Mathf.Lerp(from, to, (float)s / steps), out d));
                // Width rides the perpendicular of the seam.
                var side = new Vector2(-d.y, d.x) * (Thick * 0.5f);
                // The first and last steps are dimmed, so the dash ends soften.
                float core = Mathf.Clamp01(Mathf.Min(s, steps - s) / 2f);
                var col = new Color(c.r, c.g, c.b, c.a * Mathf.Lerp(0.35f, 1f, core));
                vh.AddVert(o - side, col, Uv);
                vh.AddVert(o + side, col, Uv);
            }
            for (int s = 0; s < steps; s++)
            {
                // Each step adds a left and right vertex, so a and a+1 are one cross-section and
                // a+2 and a+3 the next.
                int a = v0 + s * 2;
                vh.AddTriangle(a, a + 1, a + 3);
                vh.AddTriangle(a, a + 3, a + 2);
            }
        }
    }
}
