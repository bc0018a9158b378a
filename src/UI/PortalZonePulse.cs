/*
 * Rebuilds the mesh as one textured square per zone of the set that passes the filters, each sized
 * and tinted from the current time, the zone's phase and its fade.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The expanding ring in each zone this pulse belongs to, drawn with the zone pulse texture.
    // One ring every 1.85s, offset by the zone's phase; it grows from 0.7 to 1.35 times its base
    // size over the first 0.65s and fades as it grows.
    public class PortalZonePulse : MaskableGraphic
    {
        public PortalZoneSet Set;
        public bool Crimson;
        public bool Emerald;
        public PortalZone.Tinted Palette;
        /// <summary>
        /// A set Palette outranks Crimson when the colour is chosen, and peaks at 0.45 alpha
        /// instead of 0.55.
        /// </summary>
        bool Amber => Palette != null;

        private static readonly Color Tint = new Color(0.392f, 0.898f, 1f);

        public override Texture mainTexture
        {
            get
            {
                Texture2D t = UiKit.ZonePulse;
                // Falls back to the default texture when the pulse texture is missing; the mesh is
                // empty in that case anyway.
                return t != null ? t : base.mainTexture;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // Cleared first so a set that is gone or not live leaves nothing drawn.
            vh.Clear();
            if (Set == null || !Set.Live || UiKit.ZonePulse == null) return;

            float t = Time.unscaledTime;
            float baseSize = TreeStyle.Size(NodeSize.Portal) * 2.4f;
            foreach (PortalZoneSet.Zone zone in Set.Zones)
            {
                if (zone.Fade <= 0.002f) continue;
                if (!PortalZone.Mine(zone, Crimson, Emerald, Palette)) continue;
                // Zones with a positive Inner get no ring.
                if (zone.Inner > 0f) continue;

                // Example: t = 3.7, Phase = 0.1 gives Repeat(2.1, 1) = 0.1, so life = 0.185 s, k =
                // 0.285, grow = 0.634, size = 1.112 × baseSize, cyan alpha = 0.393 × Fade.
                float life = Mathf.Repeat(t / 1.85f + zone.Phase, 1f) * 1.85f;
                // The ring stays hidden for the remaining 1.2 s of each cycle.
                if (life >= 0.65f) continue;

                float k = life / 0.65f;
                // Cubic ease-out, so the ring grows fastest at the start.
                float grow = 1f - Mathf.Pow(1f - k, 3f);
                float sm = baseSize * Mathf.Lerp(0.7f, 1.35f, grow);
                Color c = Amber
                    ? new Color(Palette.Energy.r, Palette.Energy.g, Palette.Energy.b,
                        0.45f * (1f - k) * zone.Fade)
                    : Crimson
                        ? new Color(PortalZone.CrimsonEnergy.r, PortalZone.CrimsonEnergy.g, PortalZone.CrimsonEnergy.b,
                            0.55f * (1f - k) * zone.Fade)
                        : new Color(Tint.r, Tint.g, Tint.b, 0.55f * (1f - k) * zone.Fade);
                Quad(vh, zone.At, sm, c);
            }
        }

        private void Quad(VertexHelper vh, Vector2 at, float size, Color c)
        {
            // Near-transparent rings add no vertices.
            if (c.a <= 0.004f) return;
            float h = size * 0.5f;
            // Base index so the triangles point at this quad's four vertices, not earlier ones.
            int i = vh.currentVertCount;
            vh.AddVert(new Vector2(at.x - h, at.y - h), c, new Vector2(0f, 0f));
            vh.AddVert(new Vector2(at.x - h, at.y + h), c, new Vector2(0f, 1f));
            vh.AddVert(new Vector2(at.x + h, at.y + h), c, new Vector2(1f, 1f));
            vh.AddVert(new Vector2(at.x + h, at.y - h), c, new Vector2(1f, 0f));
            // Two triangles split along the 0–2 diagonal; the UVs map the whole texture onto the
            // square.
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
