using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// <b>The power flowing from the start along the lit links.</b>
    ///
    /// <para>The speed, width and brightness of the current ride the link's
    /// state, so a lit link moves fastest and a dark one barely at all.</para>
    /// </summary>
    public class PortalZoneFlow : MaskableGraphic
    {
        /// <summary>
        /// Core is never read here; the core band takes the state's ink instead.
        /// </summary>
        private static readonly Color Core = new Color(0.392f, 0.898f, 1f);
        private static readonly Color Halo = new Color(0.086f, 0.494f, 0.659f);

        public override Texture mainTexture
        {
            get
            {
                // The coloured flows are loaded with the second argument true, unlike the frames
                // and letters.
                Texture2D zone = Amber ? UiKit.Zone(Palette.Name + "-link-flow", true)
                    : Emerald ? UiKit.Zone("emerald-link-flow", true)
                    : Crimson ? UiKit.Zone("crimson-link-flow", true)
                    : UiKit.ZoneFlow;
                return zone != null ? zone : base.mainTexture;
            }
        }

        /// <summary>Set by <see cref="TreeWindow"/>.</summary>
        public PortalZoneSet Set;

        /// <summary>
        /// Whether this layer is the red zone’s: its own flow texture, drawn
        /// in white so the texture carries the colour.
        /// </summary>
        public bool Crimson;

        /// <summary>
        /// Whether this layer is the green half’s: its own flow texture.
        /// </summary>
        public bool Emerald;

        /// <summary>
        /// Whether this layer is the amber half’s: its own flow texture.
        /// </summary>
        public PortalZone.Tinted Palette;
        bool Amber => Palette != null;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        /// <summary>
        /// Laid along the link.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Flat and quiet sets draw no flow; the plain flow texture gates every colour.
            if (Set == null || !Set.Live || Set.Flat || UiKit.ZoneFlow == null) return;
            float t = Time.unscaledTime;

            foreach (PortalZoneSet.Flow f in Set.Flows)
            {
                if (!PortalZone.Mine(Set, f.Zone, Crimson, Emerald, Palette)) continue;
                float fade = Set.FadeOf(f.Zone);
                // Links that are nearly faded, degenerate, or shorter than 4 units are skipped.
                if (fade <= 0.002f || f.Pts == null || f.Pts.Length < 2 || f.Len < 4f) continue;

                PortalZoneSet.Zone z = f.Zone >= 0 && f.Zone < Set.Zones.Count
                    ? Set.Zones[f.Zone] : null;
                float flick = z == null ? 0f : PortalZone.PulseAt(t, z.Phase, (f.Pts[0] - z.At).magnitude);
                // Tiling in nominal gap-widths, so the seams keep their
                // character at any corridor length.
                float tiling = Mathf.Max(0.5f, f.Len / 150f);
                int state = Set.StateOfLink(f.Link);
                Color neon = PortalZone.Ink(state);
                float power = PortalZone.Force(state);

                // Lit links move faster and run wider; every band still
                // advances, never backward.
                float speed = state >= 2 ? 0.3f : state == 1 ? 0.2f : 0.1f;
                // The link's phase offsets the scroll, so neighbouring links do not pulse in step.
                float scroll = t * speed + f.Phase;
                float width = 8f * (state >= 2 ? 1.45f : state == 1 ? 1f : 0.6f);

                // The coloured halves draw white, so their own textures supply the colour; the
                // wide faint band goes first, with the core over it.
                if (Amber)
                {
                    Strip(vh, f, tiling, scroll, width * 3.0f, t,
                        new Color(1f, 1f, 1f, fade * power * (0.07f + 0.05f * flick)));
                    Strip(vh, f, tiling, scroll, width * 1.9f, t,
                        new Color(1f, 1f, 1f, fade * power * (0.55f + 0.30f * flick)));
                }
                else if (Emerald)
                {
                    Strip(vh, f, tiling, scroll, width * 3.2f, t,
                        new Color(1f, 1f, 1f, fade * power * (0.07f + 0.05f * flick)));
                    Strip(vh, f, tiling, scroll, width * 1.9f, t,
                        new Color(1f, 1f, 1f, fade * power * (0.55f + 0.30f * flick)));
                }
                else if (Crimson)
                {
                    Strip(vh, f, tiling, scroll, width * 1.7f, t,
                        new Color(1f, 1f, 1f, fade * power * (0.08f + 0.06f * flick)));
                    Strip(vh, f, tiling, scroll, width, t,
                        new Color(1f, 1f, 1f, fade * power * (0.62f + 0.32f * flick)));
                }
                else
                {
                    // Two bands: a low-opacity halo under the core colour.
                    Strip(vh, f, tiling, scroll, width * 1.9f, t,
                        new Color(Halo.r, Halo.g, Halo.b, fade * power * (0.13f + 0.1f * flick)));
                    Strip(vh, f, tiling, scroll, width, t,
                        new Color(neon.r, neon.g, neon.b, fade * power * (0.62f + 0.32f * flick)));
                }
            }
        }

        /// <summary>
        /// A strip laid along the link's points, wavering gently, fading in
        /// colour only at both ends (the texture keeps tiling), and dimmed by
        /// the zone's reach while the zone has not settled.
        /// </summary>
        void Strip(VertexHelper vh, PortalZoneSet.Flow f, float tiling, float scroll, float width, float time, Color c)
        {
            if (c.a <= 0.004f) return;
            PortalZoneSet.Zone z = f.Zone >= 0 && f.Zone < Set.Zones.Count ? Set.Zones[f.Zone] : null;
            bool seeded = z != null && !z.Settled;
            // About one segment per 12 units, between 8 and 48: a 300-unit link gets 25 segments
            // and 52 vertices.
            int verts = Mathf.Clamp(Mathf.RoundToInt(f.Len / 12f), 8, 48);
            int v0 = vh.currentVertCount;
            for (int i = 0; i <= verts; i++)
            {
                float u = i / (float)verts;       // 0..1 along the strip
                Vector2 tangent;
                Vector2 p = PortalZone.Along(f.Pts, f.Len, u, out tangent);
                Vector2 normal = new Vector2(-tangent.y, tangent.x);
                // A soft waver, pinned at both ends.
                float gate = Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI);
                // The sideways waver is at most 1.6 units and falls to zero at both ends, so the
                // strip still meets its nodes.
                p += normal * (Mathf.Sin(u * Mathf.PI * 3f + time * 0.9f + f.Phase * 6.28f) * 1.6f * gate);

                // Full alpha in the middle, fading out in colour only across
                // each 6% end. The texture's V still runs 0..1 across the strip.
                float taper = Mathf.Clamp01(Mathf.Min(u, 1f - u) / 0.06f);
                Color c2 = new Color(c.r, c.g, c.b, c.a * taper
                    * (seeded ? z.Reach(p) : 1f));
                // Subtracting the scroll moves the texture toward higher u, forward along the
                // link.
                float s = u * tiling - scroll;
                vh.AddVert(p - normal * (width * 0.5f), c2, new Vector2(s, 0f));
                vh.AddVert(p + normal * (width * 0.5f), c2, new Vector2(s, 1f));
            }
            for (int i = 0; i < verts; i++)
            {
                // Each step adds two vertices, left then right, so rung i starts at v0 + 2i and
                // the quad spans k to k + 3.
                int k = v0 + i * 2;
                vh.AddTriangle(k, k + 1, k + 3);
                vh.AddTriangle(k, k + 3, k + 2);
            }
        }
    }
}
