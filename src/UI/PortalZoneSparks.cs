/*
 * Animates short-lived rune shards thrown outward from a ring. Burst adds shards to a shared list,
 * Update moves and expires them each frame, and OnPopulateMesh draws the survivors as rotated
 * cells of a 4×4 rune atlas. Each shard shrinks and darkens as its remaining life runs out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// <b>The deep's reaction to being lit: runes coming off the rim.</b>
    ///
    /// <para>A burst throws runes from the atlas outward from a ring, each at
    /// its own heading and speed, tumbling as it goes, sinking and slowing,
    /// and fading out over its own lifetime.</para>
    /// </summary>
    public class PortalZoneSparks : MaskableGraphic
    {
        /// <summary>One rune in flight.</summary>
        private struct Shard
        {
            public int Glyph;
            public Vector2 Pos;
            public Vector2 Vel;
            public float Angle;
            public float Spin;
            public float Life;
            public float Span;
            public float Size;
        }

        /// <summary>
        /// Shared by Burst, Update and OnPopulateMesh, and capped at 260 entries by Burst.
        /// </summary>
        private readonly List<Shard> shards = new List<Shard>();

        public override Texture mainTexture
        {
            get
            {
                Texture2D runes = UiKit.ZoneRunes;
                return runes != null ? runes : base.mainTexture;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        /// <summary>
        /// Throws runes outward from a ring of the given radius around a point.
        /// </summary>
        public void Burst(Vector2 at, float radius)
        {
            if (UiKit.ZoneRunes == null) return;
            // Shard count scales with the ring: radius 20 gives 36, and any result is clamped to
            // 26..64.
            int count = Mathf.Clamp(Mathf.RoundToInt(radius * 1.8f), 26, 64);
            // Stops adding once the list holds 260 shards, so later shards of a burst can be
            // dropped.
            for (int i = 0; i < count && shards.Count < 260; i++)
            {
                // Spreads the shards evenly round the ring, each shifted by up to 0.35 of a slot.
                float ang = (i + Random.Range(-0.35f, 0.35f)) / count * Mathf.PI * 2f;
                Vector2 outward = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                float life = Random.Range(0.5f, 1.15f);
                // Life and Span start equal, so a new shard begins at full size and brightness.
                shards.Add(new Shard
                {
                    Glyph = Random.Range(0, 16),
                    Pos = at + outward * radius * Random.Range(0.85f, 1.05f),
                    Vel = outward * Random.Range(70f, 210f) + new Vector2(0f, Random.Range(10f, 50f)),
                    Angle = Random.Range(-0.6f, 0.6f),
                    Spin = Random.Range(-5f, 5f),
                    Life = life,
                    Span = life,
                    Size = radius * Random.Range(0.26f, 0.5f)
                });
            }
            SetVerticesDirty();
        }

        private void Update()
        {
            // While the tree window is closed, shards neither move nor expire.
            if (shards.Count == 0 || !TreeWindow.IsOpen) return;
            // Caps the step at 0.05 s so a long frame does not throw shards far in one jump.
            float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
            // Iterates backward so RemoveAt does not skip the next shard.
            for (int i = shards.Count - 1; i >= 0; i--)
            {
                // Shard is a struct, so this is a copy and must be written back into the list
                // after it changes.
                Shard s = shards[i];
                s.Life -= dt;
                if (s.Life <= 0f)
                {
                    shards.RemoveAt(i);
                    continue;
                }
                // Sink, slow down, move and tumble.
                s.Vel.y -= 120f * dt;
                // Damps velocity by 1.2 per second; at a 0.05 s step each frame keeps 94%.
                s.Vel *= 1f - 1.2f * dt;
                s.Pos += s.Vel * dt;
                s.Angle += s.Spin * dt;
                shards[i] = s;
            }
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (UiKit.ZoneRunes == null || shards.Count == 0) return;

            foreach (Shard s in shards)
            {
                // The fraction of life left, from 1 down to 0, and the Max keeps a zero span from
                // dividing by zero.
                float k = Mathf.Clamp01(s.Life / Mathf.Max(0.01f, s.Span));
                Color c = Color.Lerp(PortalZone.Mid, PortalZone.Bright, k * k);
                // Size falls to 70% and alpha to zero as k goes from 1 to 0.
                Rune(vh, s.Pos, s.Angle, s.Size * (0.7f + 0.3f * k), s.Glyph,
                    new Color(c.r, c.g, c.b, k * k * 0.95f));
            }
        }

        // One 4×4 atlas cell as a quad turned by `angle` radians.
        private void Rune(VertexHelper vh, Vector2 at, float angle, float size, int glyph, Color c)
        {
            // Adds nothing for a shard that is almost invisible.
            if (c.a <= 0.004f) return;
            float cos = Mathf.Cos(angle);
            float sin = Mathf.Sin(angle);
            Vector2 along = new Vector2(cos, sin) * (size * 0.5f);
            Vector2 across = new Vector2(-sin, cos) * (size * 0.5f);
            // Row 0 is the top of the atlas, so V is flipped; for example glyph 6 is column 2, row
            // 1, giving U 0.5..0.75 and V 0.5..0.75.
            int col = glyph % 4;
            int row = glyph / 4;
            float u0 = col / 4f;
            float u1 = (col + 1) / 4f;
            float v1 = 1f - row / 4f;
            float v0 = 1f - (row + 1) / 4f;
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
