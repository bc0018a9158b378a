using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// <b>The halo on every node a zone reaches.</b>
    ///
    /// <para>Each halo is a framed disc over its node, faded by how far the
    /// zone reaches it, brightened where several zones overlap, and coloured
    /// by the node's state.</para>
    /// </summary>
    public class PortalZoneMarks : MaskableGraphic
    {
        /// <summary>
        /// Tint is never read here; the colour comes from PortalZone.Ink.
        /// </summary>
        private static readonly Color Tint = new Color(0.365f, 0.894f, 1f);

        /// <summary>Where the frame comes from.</summary>
        public override Texture mainTexture
        {
            get
            {
                // Each coloured half uses its own frame and falls back to the plain one if that is
                // missing.
                Texture2D zone = Amber ? UiKit.Zone(Palette.Name + "-node-frame", false)
                    : Emerald ? UiKit.Zone("emerald-node-frame", false)
                    : Crimson ? UiKit.Zone("crimson-node-frame", false)
                    : UiKit.ZoneFrame;
                return zone != null ? zone : base.mainTexture;
            }
        }

        /// <summary>Set by <see cref="TreeWindow"/> when the tree is built.</summary>
        public PortalZoneSet Set;

        /// <summary>
        /// Whether this layer is the red zone’s: its own node frame.
        /// </summary>
        public bool Crimson;

        /// <summary>
        /// Whether this layer is the green half’s: its own node frame.
        /// </summary>
        public bool Emerald;

        /// <summary>
        /// Whether this layer is the amber half’s: its own node frame.
        /// </summary>
        public PortalZone.Tinted Palette;
        bool Amber => Palette != null;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        /// <summary>
        /// Every reachable node’s halo.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // ZoneFrame is required even for coloured layers, which use other frames.
            if (Set == null || !Set.Live || UiKit.ZoneFrame == null) return;
            float t = Time.unscaledTime;

            foreach (PortalZoneSet.Halo h in Set.Halos)
            {
                // Halos belonging to another coloured layer are skipped.
                if (!PortalZone.Mine(Set, h.Zone, Crimson, Emerald, Palette)) continue;
                float fade = Set.FadeOf(h.Zone);
                if (fade <= 0.002f || h.Coverage <= 0.01f) continue;

                // A zone index outside the list leaves z null, which turns the pulse off rather
                // than throwing.
                PortalZoneSet.Zone z = h.Zone >= 0 && h.Zone < Set.Zones.Count
                    ? Set.Zones[h.Zone] : null;
                fade *= Set.ReachOf(h.Zone, h.At);
                if (fade <= 0.002f) continue;

                // Inward overlap and a gentle twinkle.
                float twinkle = 0.82f + 0.18f * (0.5f + 0.5f * Mathf.Sin(t * 2.6179938f + h.Phase * 6.28f));
                float flick = z == null ? 0f : PortalZone.PulseAt(t, z.Phase, (h.At - z.At).magnitude);
                // Each extra overlapping zone adds 18%: three overlaps give 1.36. The value is
                // clamped later by alpha.
                float merged = 1f + 0.18f * Mathf.Max(0, h.Overlaps - 1);
                int state = Set.StateOfNode(h.Node);
                Color neon = PortalZone.Ink(state);
                float a = Mathf.Clamp01((twinkle + 0.25f * flick) * fade * h.Coverage * merged
                    * PortalZone.Force(state));
                // Larger nodes keep 1.15; smaller ones a slightly larger share.
                float scale = h.Size > 60f ? 1.15f : 1.24f;
                // Coloured frames already carry their colour, so they are drawn white, except at
                // state 3 and above, where the state's ink shows. The size breathes by ±1.5%.
                Quad(vh, h.At, h.Size * scale * (1f + 0.015f * Mathf.Sin(t * 2.6f + h.Phase * 6.28f)),
                    Crimson || Emerald || Amber
                        ? (state >= 3 ? new Color(neon.r, neon.g, neon.b, a)
                                      : new Color(1f, 1f, 1f, a))
                        : new Color(neon.r, neon.g, neon.b, a));
            }
        }

        // A square of the given size centred on the point.
        private void Quad(VertexHelper vh, Vector2 at, float size, Color c)
        {
            // Nearly transparent quads are dropped so they never reach the mesh.
            if (c.a <= 0.004f) return;
            float d = size * 0.5f;
            int i = vh.currentVertCount;
            vh.AddVert(at + new Vector2(-d, -d), c, new Vector2(0, 0));
            vh.AddVert(at + new Vector2(-d, d), c, new Vector2(0, 1));
            vh.AddVert(at + new Vector2(d, d), c, new Vector2(1, 1));
            vh.AddVert(at + new Vector2(d, -d), c, new Vector2(1, 0));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
