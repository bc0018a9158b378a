using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    //  The Runic Shield is drawn in four layers.
    //  A) RuneShieldGlass  — one continuous ink body (filled part of the bar) made of
    //     shaded columns, a breathing band and a sweeping sheen, plus a bright
    //     leading edge (the meniscus).
    //  B) RuneShieldRunes  — rune glyphs drifting left to right along the bar,
    //     clipped at the meniscus.
    public class RuneShieldGlass : MaskableGraphic
    {
        public bool Crimson;
        public bool Mirror;
        public float Charge;
        public float Flash;       // strike pulse: glass + meniscus surge
        public int Verts;

        Color InkDeep  => Mirror ? MirrorInk.Deep : Crimson ? CrimsonInk.Deep  : ShieldInk.Deep;
        Color InkLit   => Mirror ? MirrorInk.Lit : Crimson ? CrimsonInk.Lit   : ShieldInk.Lit;
        Color InkHot   => Mirror ? MirrorInk.Hot : Crimson ? CrimsonInk.Hot   : ShieldInk.Hot;

        public float Fill = 1f;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        void Update()
        {
            // Flash decays on unscaled time at 2.4 per second, so a pulse of 1 fades in about 0.42
            // s even while the game is paused.
            if (Flash > 0f) Flash = Mathf.Max(0f, Flash - Time.unscaledDeltaTime * 2.4f);
            // Rebuilt every frame because the sheen and breath depend on the current time.
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Verts = 0;

            var r = rectTransform.rect;
            float filled = r.width * Mathf.Clamp01(Fill);   // the ink body, left->right
            // A body of one pixel or less in either direction draws nothing, including the
            // meniscus.
            if (filled <= 1f || r.height <= 1f) return;

            float now = Time.unscaledTime;

            // A bright sheen that sweeps along the ink body.
            float span = 0.26f + 0.5f * Charge;
            // The sweep runs from -0.4 to 1.4 so the sheen, 0.22 wide, starts and ends fully off
            // the body instead of popping in at an edge.
            float sweep = Mathf.Repeat(now * span, 1.8f) - 0.4f;

            // Breath — a slow pulse over the body that intensifies with Charge.
            float wave = 0.5f + 0.5f * Mathf.Sin(now * (1.5f + 1.5f * Charge));
            float breath = 0.22f + 0.13f * Charge + 0.05f * wave + 0.3f * Flash;

            // The body: a grid of columns, each split into three rows, brighter towards
            // the sheen and the leading edge.
            int segments = Mathf.Clamp(Mathf.RoundToInt(filled / 10f), 4, 28);
            const int rows = 3;
            float rowH   = Mathf.Clamp(r.height * 0.18f, 1.2f, 3.5f);   // height of the top and bottom rows
            float glow   = Mathf.Max(4f, r.height * 0.7f);               // how far back the leading-edge glow reaches
            for (int s = 0; s <= segments; s++)
            {
                float p  = (float)s / segments;
                float x  = r.xMin + filled * p;

                // The flowing sheen peaks near the sweep position.
                float core = Mathf.Clamp01(1f - Mathf.Abs(p - sweep) / 0.22f);
                core *= core;

                // 0..1 intensity: how close this column is to the leading edge.
                float edge = Mathf.Clamp01(1f - (filled - filled * p) / glow);

                Color glassCol = Color.Lerp(InkDeep, InkLit, 0.4f + 0.3f * Charge + 0.3f * core);
                glassCol = Color.Lerp(glassCol, InkHot,
                    Mathf.Clamp01(edge * (0.45f + 0.35f * Charge) + core * 0.45f + Flash * 0.5f));

                // Opacity: the outer edges are denser than the middle.
                float oa = breath * (0.8f + 0.55f * core + 0.9f * edge);
                var colLow  = new Color(glassCol.r, glassCol.g, glassCol.b, Mathf.Clamp01(oa));
                // The top and bottom rows are 2.6 times as opaque as the middle, giving the ink a
                // denser rim.
                var colHigh = new Color(glassCol.r, glassCol.g, glassCol.b, Mathf.Clamp01(oa * 2.6f + 0.1f + 0.25f * Flash));

                vh.AddVert(new Vector3(x, r.yMin), colHigh, Vector2.zero);                  // bottom edge, densest
                vh.AddVert(new Vector3(x, r.yMin + rowH), colLow, Vector2.zero);            // lower-mid
                vh.AddVert(new Vector3(x, r.yMax - rowH), colLow, Vector2.zero);            // upper-mid
                vh.AddVert(new Vector3(x, r.yMax), colHigh, Vector2.zero);                  // top edge, densest
            }
            for (int s = 0; s < segments; s++)
            {
                // Each column emitted four vertices (bottom, lower-mid, upper-mid, top), so column
                // s starts at s*4 and the next at (s+1)*4; changing the per-column vertex count
                // breaks these indices.
                int i  = s * 4, n = (s + 1) * 4;
                for (int k = 0; k < rows; k++)
                {
                    // Two triangles per row between column s and s+1; rows = 3 matches the three
                    // gaps between the four vertices of a column.
                    vh.AddTriangle(i + k,     i + k + 1, n + k + 1);
                    vh.AddTriangle(i + k,     n + k + 1, n + k);
                }
            }

            // The meniscus — a bright leading edge a few pixels wide.
            float edgeW = Mathf.Clamp(r.height * 0.16f, 1.5f, 4f);
            float x0 = r.xMin + filled;
            // Held at xMin so a very small fill does not push the meniscus left of the bar.
            float x1 = Mathf.Max(r.xMin, x0 - edgeW);
            Color eg = Color.Lerp(InkLit, InkHot, 0.55f + 0.25f * Charge + 0.2f * Flash);
            var colEdge = new Color(eg.r, eg.g, eg.b, Mathf.Clamp01(0.62f + 0.2f * Charge + 0.3f * Flash));
            int off = vh.currentVertCount;
            vh.AddVert(new Vector3(x1, r.yMin), colEdge, Vector2.zero);
            vh.AddVert(new Vector3(x1, r.yMax), colEdge, Vector2.zero);
            vh.AddVert(new Vector3(x0, r.yMax), colEdge, Vector2.zero);
            vh.AddVert(new Vector3(x0, r.yMin), colEdge, Vector2.zero);
            vh.AddTriangle(off, off + 1, off + 2);
            vh.AddTriangle(off, off + 2, off + 3);
            // Verts reports the total vertex count, body plus meniscus.
            Verts = vh.currentVertCount;
        }
    }

    //  B — rune marks drifting from left to right along their row, bobbing and
    //  pulsing in warmth, clipped to the filled part of the bar. A mark leaving
    //  the right edge re-enters at the left with a new glyph.
    public class RuneShieldRunes : MaskableGraphic
    {
        public bool Crimson;
        public bool Mirror;
        public float Charge;
        public int Verts;

        struct Drift { public int glyph; public float x, y, speed, phase, size; }

        public float Fill = 1f;
        Drift[] drifts = new Drift[0];
        float built = -1f;

        Color InkDeep => Mirror ? MirrorInk.Deep : Crimson ? CrimsonInk.Deep : ShieldInk.Deep;
        Color InkLit  => Mirror ? MirrorInk.Lit : Crimson ? CrimsonInk.Lit  : ShieldInk.Lit;
        Color InkHot  => Mirror ? MirrorInk.Hot : Crimson ? CrimsonInk.Hot  : ShieldInk.Hot;

        // Crimson shields use the abyssal rune sheet when it is available;
        // otherwise the shared rune atlas.
        Texture Atlas
        {
            get
            {
                if (Crimson)
                {
                    Texture2D abyssal = UiKit.Zone("abyssal-runes-white", false);
                    if (abyssal != null) return abyssal;
                }
                Sprite atlas = UiKit.RuneAtlas;
                return atlas != null ? atlas.texture : null;
            }
        }

        public override Texture mainTexture => Atlas ?? base.mainTexture;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        void Update()
        {
            var r = rectTransform.rect;
            if (r.width <= 1f || r.height <= 1f) return;
            // Drifts are re-seeded when the height changes, because their size, count and vertical
            // offset are all derived from it.
            if (!Mathf.Approximately(built, r.height) || drifts.Length == 0) Seed(r);   // live on resize

            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < drifts.Length; i++)
            {
                var d = drifts[i];
                d.x += d.speed * (0.55f + 1.15f * Charge) * dt;
                // A mark wraps only once it is fully past the right edge and re-enters fully left
                // of the bar, so it never jumps into view.
                if (d.x - d.size > r.xMax)                       // swept off the right → back at the open left
                {
                    d.x = r.xMin - d.size;
                    d.glyph = Glyph();
                }
                drifts[i] = d;
            }
            SetVerticesDirty();
        }

        void Seed(Rect r)
        {
            built = r.height;
            // About one mark per glyph width across the bar, kept between 8 and 26. Example: width
            // 300, height 20 gives round(300/21) = 14.
            int n = Mathf.Clamp(Mathf.RoundToInt(r.width / Mathf.Max(12f, r.height * 1.05f)), 8, 26);   // ~signs across the full bar
            drifts = new Drift[n];
            for (int i = 0; i < n; i++)
                drifts[i] = new Drift
                {
                    glyph = Glyph(),
                    x = r.xMin + (i + Random.value) * r.width / n,
                    y = Random.Range(-0.24f, 0.14f) * r.height,
                    speed = Random.Range(9f, 20f),
                    phase = Random.Range(0f, 6.28f),
                    size = r.height * Random.Range(0.95f, 1.2f)
                };
        }

        static int Glyph() => Random.Range(0, 28);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Verts = 0;

            var r = rectTransform.rect;
            // Needs the shared rune atlas even when the crimson sheet is used for the texture.
            if (UiKit.RuneAtlas == null || drifts.Length == 0 || r.width <= 1f) return;
            float now = Time.unscaledTime;
            float meniscus = r.xMin + r.width * Mathf.Clamp01(Fill);

            foreach (var d in drifts)
            {
                float bob = Mathf.Sin(now * 1.6f + d.phase) * r.height * 0.16f;

                // Marks fade in as they enter from the left edge; their warmth pulses.
                float near = Mathf.Clamp01((d.x - (r.xMin - d.size * 0.5f)) / Mathf.Max(1f, d.size));
                float warm = 0.55f + 0.45f * Mathf.Sin(now * 2.3f + d.phase * 1.7f);
                Color ink = Color.Lerp(InkLit, InkHot, warm * (0.35f + 0.4f * Charge));

                float oa = (0.32f + 0.45f * Charge) * near * (0.6f + 0.4f * warm);
                RuneQuad.Add(vh, new Vector2(d.x, r.center.y + d.y + bob), d.size, 0f, d.glyph,
                             new Color(ink.r, ink.g, ink.b, oa), clipRight: meniscus, clipLeft: r.xMin);
            }
            Verts = vh.currentVertCount;
        }
    }

    //  C — embers: tilted rune glyphs flickering just behind the meniscus. Each
    //  one lives through a short heat cycle (quick flare, long fade) and is then
    //  reborn at a new spot near the leading edge.
    public class RuneShieldEmbers : MaskableGraphic
    {
        public bool Crimson;
        public bool Mirror;
        public float Charge;
        public int Verts;

        struct Ember
        {
            public int glyph;
            public float back;    // distance behind the meniscus, fraction of the band
            public float side;    // sideways lane, fraction of height
            public float size;
            public float angle;
            public float phase;   // life cycle 0..1
            public float period;
        }
        Ember[] embers = new Ember[0];
        float built = -1f;

        Color InkDeep => Mirror ? MirrorInk.Deep : Crimson ? CrimsonInk.Deep : ShieldInk.Deep;
        Color InkLit  => Mirror ? MirrorInk.Lit : Crimson ? CrimsonInk.Lit  : ShieldInk.Lit;
        Color InkHot  => Mirror ? MirrorInk.Hot : Crimson ? CrimsonInk.Hot  : ShieldInk.Hot;

        Texture Atlas
        {
            get
            {
                if (Crimson)
                {
                    Texture2D abyssal = UiKit.Zone("abyssal-runes-white", false);
                    if (abyssal != null) return abyssal;
                }
                Sprite atlas = UiKit.RuneAtlas;
                return atlas != null ? atlas.texture : null;
            }
        }

        public override Texture mainTexture => Atlas ?? base.mainTexture;

        public float Fill = 1f;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        void Update()
        {
            var r = rectTransform.rect;
            if (r.width <= 1f || r.height <= 1f) return;
            // Like the drifts, embers are re-seeded when the bar height changes.
            if (embers.Length == 0 || !Mathf.Approximately(built, r.height)) Seed(r);

            float dt = Time.unscaledDeltaTime;
            for (int i = 0; i < embers.Length; i++)
            {
                var e = embers[i];
                e.phase += dt / e.period;
                // A spent ember is replaced by a new one with phase 0, so each one is always
                // within one cycle.
                if (e.phase >= 1f) e = Spark(r);   // spent → reborn at the meniscus
                embers[i] = e;
            }
            SetVerticesDirty();
        }

        void Seed(Rect r)
        {
            built = r.height;
            // Ember count scales with the bar's height.
            int n = Mathf.Clamp(Mathf.RoundToInt(r.height / 1.6f), 16, 56);
            embers = new Ember[n];
            for (int i = 0; i < n; i++)
            {
                embers[i] = Spark(r);
                embers[i].phase = Random.value;   // pre-aged so the layer starts warm
            }
        }

        Ember Spark(Rect r) => new Ember
        {
            glyph = Random.Range(0, 28),
            back = Mathf.Pow(Random.value, 2.2f) * 0.55f - Random.Range(0f, 0.07f),  // dense at the bow
            side = Random.Range(-0.42f, 0.42f),
            size = r.height * Random.Range(0.42f, 0.72f),
            angle = Random.Range(-0.6f, 0.6f),
            phase = 0f,
            period = Random.Range(0.55f, 1.6f)
        };

        // Heat along the life: ramps up until 0.12, then decays exponentially.
        static float Heat(float p)
        {
            // Heat is continuous: it reaches 1 at p = 0.12, where the decay also starts at 1, and
            // falls to about 0.05 at p = 1.
            if (p < 0.12f) return p / 0.12f;
            return Mathf.Exp(-(p - 0.12f) * 3.4f);   // hold hot, then a long thinning spend
        }

        static readonly Color Warm = new Color32(255, 240, 198, 255);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Verts = 0;

            var r = rectTransform.rect;
            if (UiKit.RuneAtlas == null || embers.Length == 0 || r.width <= 1f) return;
            float filled = r.width * Mathf.Clamp01(Fill);
            float meniscus = r.xMin + filled;

            // embers shrink and crowd closer to the edge as the ink empties
            float lifeline = Mathf.Clamp01(filled / Mathf.Max(1f, r.height * 0.9f));
            // The band is the ember depth behind the meniscus: at least 12% of the height, at most
            // the height, and never more than the filled width once that width exceeds 12% of the
            // height.
            float band = Mathf.Min(r.height, Mathf.Max(r.height * 0.12f, filled));
            float now = Time.unscaledTime;
            float sweeper = Mathf.PingPong(now * (0.3f + 0.25f * Charge), 1f) - 0.5f;

            foreach (var e in embers)
            {
                float size = e.size * (0.45f + 0.55f * lifeline);
                float x = meniscus - e.back * band;
                // The test uses the centre; upright embers that straddle xMin are trimmed by the
                // clip below.
                if (x < r.xMin) continue;   // behind the start of the bar — not visible

                float lane = Mathf.Clamp01(1f - Mathf.Abs(e.side - sweeper) / 0.45f);            // lanes near the sweeper glow brighter
                float height = Mathf.Clamp01(1f - Mathf.Max(0f, e.back) / 0.55f);                // embers further back are fainter
                float a = Mathf.Clamp01(Heat(e.phase) * (0.62f + 0.5f * lane) * (0.4f + 0.6f * height));
                Color c = Color.Lerp(InkLit, InkHot, a);
                // Crimson shields use their own hot ink instead of the shared warm tint.
                c = Color.Lerp(c, Crimson ? CrimsonInk.Hot : Warm, a * a * 0.3f);   // hottest embers tint warm

                RuneQuad.Add(vh, new Vector2(x, r.center.y + e.side * r.height), size * (0.85f + 0.3f * a), e.angle, e.glyph,
                             new Color(c.r, c.g, c.b, (0.16f + 0.84f * a) * (0.8f + 0.2f * Charge)),
                             clipLeft: r.xMin - size * 0.35f);
            }
            Verts = vh.currentVertCount;
        }
    }

    //  D — the hits: a strike knocks rune shards off a span of the bar. They fly
    //  up and away, fall under gravity with air drag, spin, and fade out. Fresh
    //  shards are hot-coloured and cool back to the lit ink as they age.
    public class RuneShieldShards : MaskableGraphic
    {
        public int Verts;

        struct Shard
        {
            public int glyph;
            public Vector2 pos, vel;
            public float angle, spin;
            public float life, span;
            public float size;
        }
        readonly List<Shard> shards = new List<Shard>();

        public bool Alive => shards.Count > 0;

        public override Texture mainTexture
        {
            get
            {
                Sprite atlas = UiKit.RuneAtlas;
                return atlas != null ? atlas.texture : base.mainTexture;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        // Shatter [count] chips off x∈[u0,u1] (fractions of the bar) — the span
        // where the blow landed.
        public void Burst(float u0, float u1, int count, float power)
        {
            var r = rectTransform.rect;
            // Does nothing until the rune atlas is loaded or while the bar has no width.
            if (!UiKit.RuneAtlas || r.width <= 1f) return;
            // At most 34 shards per strike and 80 alive in total; shards beyond the limit are
            // dropped, not queued.
            count = Mathf.Clamp(count, 1, 34);
            for (int i = 0; i < count && shards.Count < 80; i++)
            {
                float life = Random.Range(0.38f, 0.72f);
                shards.Add(new Shard
                {
                    glyph = Random.Range(0, 28),
                    pos = new Vector2(Mathf.Lerp(r.xMin, r.xMax, Random.Range(Mathf.Min(u0, u1), Mathf.Max(u0, u1))),
                                      Random.Range(-0.42f, 0.42f) * r.height),
                    vel = new Vector2(Random.Range(6f, 85f) * power, Random.Range(35f, 130f) * power),
                    angle = Random.Range(-0.6f, 0.6f),
                    spin = Random.Range(-6f, 6f),
                    life = life, span = life,
                    size = r.height * Random.Range(0.4f, 0.78f)
                });
            }
            SetVerticesDirty();
        }

        void Update()
        {
            if (shards.Count == 0) return;
            // The step is capped at 0.05 s so a long frame cannot fling shards far in one jump.
            float dt = Mathf.Min(0.05f, Time.unscaledDeltaTime);
            // Walks backwards so RemoveAt does not skip the next shard.
            for (int i = shards.Count - 1; i >= 0; i--)
            {
                var s = shards[i];
                s.life -= dt;
                if (s.life <= 0f) { shards.RemoveAt(i); continue; }
                s.vel.y -= 210f * dt;         // gravity: the chip arcs away
                // Drag applies only to horizontal speed; vertical speed is left to gravity.
                s.vel.x *= 1f - 1.1f * dt;    // air drag
                s.pos += s.vel * dt;
                s.angle += s.spin * dt;
                shards[i] = s;
            }
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Verts = 0;
            if (!UiKit.RuneAtlas || shards.Count == 0) return;
            var r = rectTransform.rect;
            foreach (var s in shards)
            {
                // span holds the starting life, so f runs from 1 at birth to 0 at removal; the
                // floor guards the division.
                float f = Mathf.Clamp01(s.life / Mathf.Max(0.01f, s.span));   // 1 fresh → 0 spent
                // Shards always use the shared shield ink, even on crimson shields.
                Color c = Color.Lerp(ShieldInk.Lit, ShieldInk.Hot, f * f);    // hot while young, cooling to the lit ink
                RuneQuad.Add(vh, new Vector2(s.pos.x, r.center.y + s.pos.y), s.size * (0.7f + 0.3f * f),
                             s.angle, s.glyph, new Color(c.r, c.g, c.b, f * f * 0.95f));
            }
            Verts = vh.currentVertCount;
        }
    }

    //  Adds one glyph quad from the 7x4 rune atlas, optionally rotated or clipped.
    internal static class RuneQuad
    {
        public static void Add(VertexHelper vh, Vector2 at, float size, float angle, int glyph, Color c,
                               float clipRight = float.MaxValue, float clipLeft = float.MinValue)
        {
            // Nearly transparent or sub-pixel glyphs add no vertices.
            if (c.a <= 0.002f || size <= 0.5f) return;
            // Glyph indices map onto a 7-column by 4-row grid, so valid glyphs are 0..27; every
            // caller draws from Random.Range(0, 28), whose upper bound is exclusive.
            int col = glyph % 7, row = glyph / 7;
            float u0 = col / 7f, u1 = (col + 1) / 7f;
            // Row 0 is the top of the atlas, so v counts down from 1. Example: glyph 9 is column
            // 2, row 1, giving u 2/7..3/7 and v 0.5..0.75.
            float v1 = 1f - row / 4f, v0 = 1f - (row + 1) / 4f;
            float half = size * 0.5f;
            float l = at.x - half, rr = at.x + half;

            if (Mathf.Approximately(angle, 0f))
            {
                // Upright glyphs are clipped by trimming the quad and its texture
                // coordinates to match.
                if (l >= clipRight || rr <= clipLeft) return;
                // The u range is cut by the same fraction as the width, so the visible part of the
                // glyph is not squashed. Example: size 10, l = 0, clipRight = 6 keeps 0.6 of the
                // cell.
                if (rr > clipRight) { u1 = Mathf.Lerp(u0, u1, (clipRight - l) / size); rr = clipRight; }
                // Trims from the left by keeping the right-hand fraction of the texture span,
                // measured against the already right-trimmed width so both clips can apply to one
                // quad.
                if (l < clipLeft) { u0 = Mathf.Lerp(u1, u0, (rr - clipLeft) / (rr - l)); l = clipLeft; }
                int q = vh.currentVertCount;
                vh.AddVert(new Vector3(l,  at.y - half), c, new Vector2(u0, v0));
                vh.AddVert(new Vector3(l,  at.y + half), c, new Vector2(u0, v1));
                vh.AddVert(new Vector3(rr, at.y + half), c, new Vector2(u1, v1));
                vh.AddVert(new Vector3(rr, at.y - half), c, new Vector2(u1, v0));
                vh.AddTriangle(q, q + 1, q + 2); vh.AddTriangle(q, q + 2, q + 3);
                return;
            }

            // Rotated glyphs are not trimmed: they are dropped when their centre is outside the clip range.
            if (at.x > clipRight || at.x < clipLeft) return;
            float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
            Vector3 P(float dx, float dy) => new Vector3(at.x + dx * cos - dy * sin, at.y + dx * sin + dy * cos);
            int i = vh.currentVertCount;
            vh.AddVert(P(-half, -half), c, new Vector2(u0, v0));
            vh.AddVert(P(-half,  half), c, new Vector2(u0, v1));
            vh.AddVert(P( half,  half), c, new Vector2(u1, v1));
            vh.AddVert(P( half, -half), c, new Vector2(u1, v0));
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }
    }
}
