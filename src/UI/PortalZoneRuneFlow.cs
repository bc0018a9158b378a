using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// <b>The deep's own script carried along its own links.</b>
    ///
    /// <para>A few small runes from the 4×4 atlas drift along every lit link,
    /// each with its own glyph, tilt and starting point taken from the link's
    /// phase, fading in at the start and out at the end.</para>
    /// </summary>
    public class PortalZoneRuneFlow : MaskableGraphic
    {
        private const int Cols = 4;
        private const int Rows = 4;

        /// <summary>How fast a rune travels along its link, in units a second.</summary>
        private const float Speed = 22f;

        /// <summary>The size of one rune.</summary>
        private const float Size = 13f;

        private static readonly Color Tint = new Color(0.55f, 0.93f, 1f);

        /// <summary>
        /// Where the letters live: the white atlas for the coloured halves,
        /// the plain one otherwise.
        /// </summary>
        public override Texture mainTexture
        {
            get
            {
                Texture2D zone = Crimson || Emerald || Amber
                    ? UiKit.Zone("rune-atlas-4x4-white", false)
                    : UiKit.ZoneRunes;
                return zone != null ? zone : base.mainTexture;
            }
        }

        /// <summary>Set by <see cref="TreeWindow"/>.</summary>
        public PortalZoneSet Set;

        /// <summary>Whether this layer is the red zone's.</summary>
        public bool Crimson;

        /// <summary>Whether this layer is the emerald half's.</summary>
        public bool Emerald;

        /// <summary>Whether this layer is the amber half's.</summary>
        public PortalZone.Tinted Palette;
        bool Amber => Palette != null;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Quiet sets carry no drifting runes.
            if (Set == null || !Set.Live || Set.Quiet || UiKit.ZoneRunes == null) return;
            float t = Time.unscaledTime;

            foreach (PortalZoneSet.Flow f in Set.Flows)
            {
                if (!PortalZone.Mine(Set, f.Zone, Crimson, Emerald, Palette)) continue;
                float fade = Set.FadeOf(f.Zone);
                // Links shorter than 24 units are too short to carry a 13-unit rune with its
                // fades.
                if (fade <= 0.002f || f.Pts == null || f.Pts.Length < 2 || f.Len < 24f) continue;

                // The phase, rounded to three places, makes a stable handle, so each link's runes
                // keep the same glyph, tilt and start every frame.
                string handle = f.Phase.ToString("0.###");
                int state = Set.StateOfLink(f.Link);
                // State 0 links are skipped, so only states of 1 and above carry script.
                if (state <= 0) continue; // dark links carry no script
                Color letter = Amber ? Palette.Core : Emerald ? PortalZone.EmeraldCore
                         : Crimson ? PortalZone.CrimsonCore
                         : PortalZone.Ink(state);

                // One rune for every 115 units, up to four.
                int glyph_count = Mathf.Clamp(Mathf.FloorToInt(f.Len / 115f), 1, 4);
                for (int i = 0; i < glyph_count; i++)
                {
                    float seed = PortalZone.Phase(handle + "|" + i);
                    // Speed is in units per second, so u advances by Speed/Len; a 220-unit link
                    // takes 10 seconds per pass before it wraps.
                    float u = Mathf.Repeat(seed + t * Speed / f.Len, 1f);
                    Vector2 tangent;
                    Vector2 p = PortalZone.Along(f.Pts, f.Len, u, out tangent);
                    Vector2 normal = new Vector2(-tangent.y, tangent.x);
                    p += normal * Mathf.Sin(u * Mathf.PI * 4f + seed * 6.28f) * 2.5f;

                    // The runes fade in over the first 12% and out over the last 15%, which hides
                    // the jump when u wraps.
                    float fade_in = Mathf.Clamp01(u / 0.12f);
                    float fade_out = Mathf.Clamp01((1f - u) / 0.15f);
                    float alpha = fade * Set.ReachOf(f.Zone, p) * (0.45f + 0.35f * seed)
                        * fade_in * fade_out * PortalZone.Force(state);
                    // The clamp keeps a phase of exactly 1 from reaching cell 16.
                    int glyph = Mathf.Clamp(Mathf.FloorToInt(PortalZone.Phase(handle + "g" + i) * Cols * Rows), 0, Cols * Rows - 1);
                    // The tilt runs ±8 degrees.
                    float tilt = (PortalZone.Phase(handle + "r" + i) - 0.5f) * 16f;
                    // About 12% of runes, those whose seed is above 0.88, are drawn 1.4 times
                    // larger.
                    Rune(vh, p, Rotate(tangent, tilt), Size * (seed > 0.88f ? 1.4f : 1f), glyph,
                        new Color(letter.r, letter.g, letter.b, alpha));
                }
            }
        }

        private static Vector2 Rotate(Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        // One atlas cell as a quad facing along `dir`.
        private void Rune(VertexHelper vh, Vector2 at, Vector2 dir, float size, int glyph, Color c)
        {
            if (c.a <= 0.004f) return;
            Vector2 along = dir * (size * 0.5f);
            Vector2 across = new Vector2(-dir.y, dir.x) * (size * 0.5f);
            int col = glyph % Cols;
            int row = glyph / Cols;
            float u0 = col / (float)Cols;
            float u1 = (col + 1) / (float)Cols;
            // Row 0 is the top of the atlas, while UV v runs upward, so rows are flipped.
            float v1 = 1f - row / (float)Rows;
            float v0 = 1f - (row + 1) / (float)Rows;
            int i = vh.currentVertCount;
            vh.AddVert(at - along - across, c, new Vector2(u0, v0));
            vh.AddVert(at - along + across, c, new Vector2(u0, v1));
            vh.AddVert(at + along + across, c, new Vector2(u1, v1));
            vh.AddVert(at + along - across, c, new Vector2(u1, v0));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
