/*
 * Draws flickering flame sprites in the ring band of each visible emerald zone as one mesh rebuilt
 * from the shared zone set. Each flame's angle, radius, length and beat come from a per-flame seed
 * taken from the zone id and flame index, so flames stay in place from frame to frame while their
 * brightness pulses with unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// <b>Flames flickering in the band of an emerald zone.</b>
    ///
    /// <para>A handful of flame sprites sit round the band, each placed,
    /// sized and timed by its own hash, pointing outward and swelling in and
    /// out on its own slow beat.</para>
    /// </summary>
    public class PortalZoneFlames : MaskableGraphic
    {
        /// <summary>
        /// The flame texture.
        /// </summary>
        public override Texture mainTexture
        {
            get
            {
                // Uses the emerald flame texture when it loads and the graphic's default texture
                // otherwise.
                Texture2D zone = UiKit.Zone("emerald-flame", false);
                return zone != null ? zone : base.mainTexture;
            }
        }

        /// <summary>Set by <see cref="TreeWindow"/>.</summary>
        public PortalZoneSet Set;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Leaves the mesh empty when there is no live set or no flame texture to draw with.
            if (Set == null || !Set.Live || UiKit.Zone("emerald-flame", false) == null) return;

            float t = Time.unscaledTime;

            foreach (PortalZoneSet.Zone z in Set.Zones)
            {
                if (z.Fade <= 0.002f || !z.Emerald) continue;
                float outer = z.Rim;
                float inner = z.Inner;
                // Needs a band more than 20 units wide between the inner edge and the rim.
                if (outer <= inner + 20f) continue;     // no band to flame in

                float band = outer - inner;
                // Sets about one flame per 260 units of the band's mid circumference, clamped to
                // 6..18; for example inner 400 and band 100 give 2π·450/260 ≈ 10.9, so 11 flames.
                int count = Mathf.Clamp(Mathf.RoundToInt(2f * Mathf.PI * (inner + band * 0.5f) / 260f), 6, 18);
                for (int i = 0; i < count; i++)
                {
                    float seed = PortalZone.Phase(z.Id + "|f" + i);
                    float ang = (i + seed * 0.7f) / count * Mathf.PI * 2f;
                    Vector2 outward = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    float r = inner + band * (0.35f + 0.3f * seed);
                    float length = band * (0.55f + 0.25f * seed);
                    // The sine is clamped at zero, so each flame is dark for half of its 3.5 +
                    // 2·seed second cycle.
                    float swell = Mathf.Max(0f, Mathf.Sin(6.2832f * (t / (3.5f + 2f * seed) + seed)));
                    // Squaring the swell gives a soft rise and fall, and the zone's body scales
                    // the result.
                    float alpha = (0.1f + 0.08f * seed) * swell * swell * z.Body;
                    if (alpha <= 0.004f) continue;

                    Vector2 at = z.At + outward * r;
                    Vector2 up = outward * (length * 0.5f);
                    Vector2 side = new Vector2(-outward.y, outward.x) * (length * 0.35f);
                    Color c = new Color(1f, 1f, 1f, alpha);
                    int v = vh.currentVertCount;
                    // V runs along the outward direction, so the top of the texture points away
                    // from the zone centre.
                    vh.AddVert(at - side - up, c, new Vector2(0f, 0f));
                    vh.AddVert(at - side + up, c, new Vector2(0f, 1f));
                    vh.AddVert(at + side + up, c, new Vector2(1f, 1f));
                    vh.AddVert(at + side - up, c, new Vector2(1f, 0f));
                    vh.AddTriangle(v, v + 1, v + 2);
                    vh.AddTriangle(v, v + 2, v + 3);
                }
            }
        }
    }
}
