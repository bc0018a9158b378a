using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The pure part of the zone overlay: one circle's tone and size, where a node may work, and
    // the geometry the zone graphics below are built from.
    public static class PortalZone
    {
        public const float DefaultRadius = 600f;

        /// <summary>The wave travels under the world with the bright part as much behind the front
        /// fixed map units wide — the distance from a corpse to somewhere a player walks to. Behind
        /// the front, not ahead of it: the wave is what the land looks like when the boss level
        /// reaches it, so the ground wakes the instant a player could actually stand on it rather
        /// than a margin in front of them.</summary>
        public const float WaveBand = 110f;

        /// <summary>Seconds to cover the whole map from the boss.</summary>
        public const float WaveIn = 1.1f;

        /// <summary>Seconds for the wave to withdraw.</summary>
        public const float WaveOut = 0.33f;

        static Texture2D halo;

        /// <summary>Size of the coverage halo's dye, per node. Generated rather than shipped: it is
        /// pure geometry and the repo carries no art.</summary>
        const int HaloTex = 128;

        /// <summary>Seconds between two pulses on the same line.</summary>
        public const float PulsePeriod = 1.85f;

        public const float PulseLife = 0.65f;

        /// <summary>
        /// A zone belongs to a layer only when all three kind flags match exactly. A zone that is
        /// neither crimson, emerald nor amber is the plain kind.
        /// </summary>
        public static bool Mine(PortalZoneSet.Zone z, bool crimson, bool emerald = false, bool amber = false) =>
            z != null && z.Crimson == crimson && z.Emerald == emerald && z.Amber == amber;

        public static bool Mine(PortalZoneSet set, int zone, bool crimson, bool emerald = false, bool amber = false) =>
            set != null && zone >= 0 && zone < set.Zones.Count && Mine(set.Zones[zone], crimson, emerald, amber);

        /// <summary>A node's fade inside a band owned by up to two circles: present for one of them,
        /// <paramref name="inner"/> where the other is the owner and <paramref name="outer"/> where
        /// it is not.</summary>
        public static float RingMask(float d, float inner, float outer, float w) =>
            (inner > 0f ? Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(inner, inner + w, d)) : 1f)
            * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(outer - w, outer, d)));

        public static Color Tone(Color c, PortalZoneSet.Zone z)
        {
            if (z == null || !z.Crimson) return c;
            // Crimson keeps only the brightest channel and recasts it as a dark red at that value.
            // Alpha is kept.
            var v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(v, v * 0.14f, v * 0.11f, c.a);
        }

        // === Nodes ===

        // Refunding, queued, taken (and anything above), open, shut.
        public static Color Ink(int state) =>
            state == 4 ? RefundInk
          : state == 3 ? QueuedInk
          : state >= 2 ? TakenInk
          : state == 1 ? OpenInk
          : ShutInk;

        /// <summary>How far a front travels by a given fade, with the same shape in and out so that
        /// it lands giving ground instead of ending.</summary>
        public static float Frac(float fade, bool growing)
        {
            var f = Mathf.Clamp01(fade);
            // Growing eases out, 1 - (1 - f)³, so the front slows as it lands. For example, fade
            // 0.5 gives 0.875. Withdrawing uses f^0.8, so fade 0.5 gives about 0.574.
            return growing ? 1f - (1f - f) * (1f - f) * (1f - f) : Mathf.Pow(f, 0.8f);
        }

        /// <summary>The radius the wave has reached at <paramref name="fade"/>: the zone's leading
        /// edge, <see cref="WaveBand"/> beyond its rim, zero until it has reached its own circle.
        /// An empowerment is not a wave and goes at the circle's own pace; what the render may draw
        /// is constrained to this so neither the fog nor the line can arrive ahead of the wave.</summary>
        public static float Front(float radius, float fade, bool growing = true) =>
            (radius + WaveBand) * Frac(fade, growing);

        /// <summary><see cref="Front"/> without the trailing band — the map's own edge, which is
        /// where the fog stands stroke and nodes, which are what there is to reach.</summary>
        public static float Rim(float radius, float fade, bool growing = true) => radius * Frac(fade, growing);

        /// <summary>How far the ground is lit at <paramref name="p"/> at <paramref name="fade"/>: 0
        /// until the wave has crossed the distance, 1 once it has passed, easing through the band.
        /// This is what makes the fog an arrival rather than a bounding box behind the wavefront.</summary>
        public static float Reach(Vector2 at, float radius, float fade, Vector2 p, bool growing = true) =>
            Mathf.Clamp01((Front(radius, fade, growing) - (p - at).magnitude) / WaveBand);

        /// <summary>How present the zone is, for the things that have no position to measure a wave
        /// from: the stroke, its nodes, its crest and its settled sigil. They come in a little after
        /// the wave starts and reach full by the time the fade is a third of the way.</summary>
        public static float Body(float fade) => Mathf.Clamp01(fade * 3f);

        /// <summary>A stroke's presence by what it represents. Taken and beyond is the complete
        /// road; open reads as partial and shut as fainter still.</summary>
        public static float Force(int state) =>
            state >= 2 ? 1f : state == 1 ? 0.7f : 0.34f;

        /// <summary>Whether the boss's circle reaches <paramref name="node"/>. The node is passed,
        /// not its position, so a node the boss names but the dump does not (an indexing bug in the
        /// exporter) returns false rather than drawing nothing in the air.</summary>
        public static bool IsNodeEmpowered(string node, out string source, out int overlaps)
        {
            // Out values are reset first, so every false return leaves a null source and no
            // overlaps.
            source = null; overlaps = 0;
            if (!Enabled) return false;
            var prog = Progress.Current;
            Node n;
            // A node missing from the tree or stored as null is never empowered, even inside a
            // circle.
            if (prog == null || !Tree.Nodes.TryGetValue(node, out n) || n == null) return false;
            var nearest = float.MaxValue;
            foreach (var area in TreeAreas.All(prog, false))
            {
                if (area.Kind != TreeAreas.Kind.Encounter || !TreeAreas.Affects(area, n)) continue;
                // Squared distances compare in the same order as true ones. The nearest encounter
                // area gives the source, and overlaps counts every encounter area that affects the
                // node.
                var d = (n.Pos - area.Center).sqrMagnitude;
                overlaps++;
                if (d < nearest) { nearest = d; source = area.Source; }
            }
            return overlaps > 0;
        }

        // === Metrics ===

        /// <summary>Where one segment sits inside a circle, as fractions of its length — the same
        /// test a grounded line is cut by, so what is found here is what is drawn behind.</summary>
        public static bool ClipSegment(Vector2 a, Vector2 b, Vector2 centre, float radius, out float enter, out float exit)
        {
            // Solves |a + t(b - a) - centre|² = radius² for t, where qa, qb and qc are the
            // quadratic's coefficients. Both roots are clamped to [0, 1], so an end already inside
            // the circle enters at 0 or exits at 1. A segment that only grazes the circle, with a
            // span of 1e-4 or less, counts as a miss.
            enter = 0f; exit = 0f;
            var d = b - a;
            var e = a - centre;
            var qa = Vector2.Dot(d, d);
            // A segment of near-zero length has no direction to measure along. It never cuts, and
            // this also keeps the division by 2·qa finite.
            if (qa < 1e-6f) return false;
            var qb = 2f * Vector2.Dot(e, d);
            var qc = Vector2.Dot(e, e) - radius * radius;
            var disc = qb * qb - 4f * qa * qc;
            if (disc < 0f) return false;
            disc = Mathf.Sqrt(disc);
            enter = Mathf.Max(0f, (-qb - disc) / (2f * qa));
            exit = Mathf.Min(1f, (-qb + disc) / (2f * qa));
            return exit > enter + 1e-4f;
        }

        // === Generated textures ===

        /// <summary>A soft ring on a transparent square, built once on first use.</summary>
        public static Texture2D Halo
        {
            get
            {
                if (halo != null) return halo;
                // Clamp keeps the bilinear filter from pulling the opposite edge across the
                // border.
                var tex = new Texture2D(HaloTex, HaloTex, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                var px = new Color[HaloTex * HaloTex];
                var mid = HaloTex / 2f;
                for (var y = 0; y < HaloTex; y++)
                    for (var x = 0; x < HaloTex; x++)
                    {
                        // Pixel centres are mapped to [-1, 1] across the square, so r is 1 at the
                        // middle of each edge.
                        var dx = (x + 0.5f - mid) / mid;
                        var dy = (y + 0.5f - mid) / mid;
                        var r = Mathf.Sqrt(dx * dx + dy * dy);
                        // A thin line of width 0.045 and a wider glow of width 0.16 at 45%
                        // strength, both centred at r = 0.74. At the ring their sum is 1.45, and
                        // it clamps to full alpha.
                        var line = Mathf.Exp(-Mathf.Pow((r - 0.74f) / 0.045f, 2f));
                        var glow = Mathf.Exp(-Mathf.Pow((r - 0.74f) / 0.16f, 2f)) * 0.45f;
                        px[y * HaloTex + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(line + glow));
                    }
                tex.SetPixels(px);
                tex.Apply();
                // The texture is cached in a static and reused, so later calls build nothing.
                return halo = tex;
            }
        }

        // === The map ===

        public static readonly List<(Vector2 at, float r)> Circles = new List<(Vector2, float)>();
        public static readonly List<(Vector2 at, float r, float p)> Rings = new List<(Vector2, float, float)>();
        public static readonly List<(Vector2 at, float r)> Abyss = new List<(Vector2, float)>();
        static readonly List<(Vector2 at, float r, float p)> cut = new List<(Vector2 at, float r, float p)>();

        /// <summary>Rebuilds the shapes that cut grounded lines from the circles, the rings and the
        /// abyss holes.</summary>
        public static void Recut()
        {
            // Circles and abyss holes carry an inner radius of 0, so they cut their whole disc.
            // Only rings keep a hole. This must be rerun whenever any of the three lists changes.
            cut.Clear();
            foreach (var (at, r) in Circles) cut.Add((at, r, 0f));
            cut.AddRange(Rings);
            foreach (var (at, r) in Abyss) cut.Add((at, r, 0f));
        }

        public static bool Cutting => cut.Count > 0;

        /// <summary>Pieces of a grounded line that start and end outside every circle cutting it.
        /// Pieces and not a scissoring, because a stencil written from a second texture fights the
        /// first one's mask on the same clip rect.</summary>
        public static void Outside(Vector2[] path, List<Vector2[]> into)
        {
            // The output is rebuilt from scratch on every call. Null input or a single point gives
            // no pieces. With nothing cutting, the path itself is added, not a copy.
            into.Clear();
            if (path == null || path.Length < 2) return;
            if (cut.Count == 0) { into.Add(path); return; }
            // Open holds the piece being built. It carries over from one segment to the next, so
            // an uncut run of segments stays one polyline instead of one piece per segment.
            var open = new List<Vector2>();
            var cuts = new List<(float a, float b)>();
            var band = new List<(float a, float b)>();
            for (var i = 0; i + 1 < path.Length; i++)
            {
                var a = path[i]; var b = path[i + 1];
                cuts.Clear();
                foreach (var (c, r, inner) in cut)
                {
                    ClipBand(a, b, c, r, inner, band);
                    cuts.AddRange(band);
                }
                if (cuts.Count == 0) { if (open.Count == 0) open.Add(a); open.Add(b); continue; }
                // Cuts from different circles may overlap and come in any order. They are sorted
                // by where they enter, and from is the furthest exit seen so far. A cut that ends
                // at or before from is already covered and closes nothing.
                cuts.Sort((x, y) => x.a.CompareTo(y.a));
                var from = 0f;
                foreach (var (ca, cb) in cuts)
                {
                    // Gaps of 1e-3 of the segment or less are not drawn, so two touching cuts
                    // leave no sliver between them.
                    if (ca > from + 1e-3f)
                    {
                        if (open.Count == 0) open.Add(Vector2.Lerp(a, b, from));
                        open.Add(Vector2.Lerp(a, b, ca));
                    }
                    if (cb > from)
                    {
                        // A piece needs at least two points to be a line. A single stray point is
                        // dropped when the cut starts.
                        if (open.Count >= 2) into.Add(open.ToArray());
                        open.Clear(); from = cb;
                    }
                }
                // The rest of the segment after the last cut is open only if more than a
                // thousandth of it remains. It then starts or continues the piece, ending at b.
                if (from < 0.999f)
                {
                    if (open.Count == 0) open.Add(Vector2.Lerp(a, b, from));
                    open.Add(b);
                }
            }
            if (open.Count >= 2) into.Add(open.ToArray());
        }

        /// <summary>The parts of one segment lying inside a circle's band, in order along it, as
        /// fractions. The band is the disc, with the hole where the other circle is the owner — so
        /// nothing cuts where nothing is drawn, which is the rule that makes the line and the ground
        /// agree.</summary>
        public static void ClipBand(Vector2 a, Vector2 b, Vector2 centre, float radius, float inner,
            List<(float, float)> into)
        {
            // The output list is cleared even when the segment misses the circle, so a caller may
            // reuse one list across circles.
            into.Clear();
            if (!ClipSegment(a, b, centre, radius, out var d0, out var d1)) return;
            // With no hole, or a segment that misses the hole, the whole disc span is cut.
            if (inner <= 0f || !ClipSegment(a, b, centre, inner, out var h0, out var h1))
            {
                into.Add((d0, d1));
                return;
            }
            // With a hole, up to two spans remain: from entering the disc to entering the hole,
            // and from leaving the hole to leaving the disc. Either one is dropped when the hole
            // reaches the disc's edge along this segment.
            if (h0 > d0 + 1e-4f) into.Add((d0, Mathf.Min(d1, h0)));
            if (h1 < d1 - 1e-4f) into.Add((Mathf.Max(d0, h1), d1));
        }

        /// <summary>A point the given fraction of a polyline's length along, and the unit direction
        /// there — which is the one a caller spins with.</summary>
        public static Vector2 Along(Vector2[] pts, float len, float s, out Vector2 dir)
        {
            dir = Vector2.right;
            if (pts == null || pts.Length == 0) return Vector2.zero;
            if (pts.Length == 1) return pts[0];
            // The fraction is clamped, so s outside [0, 1] lands on an end. Zero-length segments
            // are skipped, so they neither stop the walk nor give a zero direction.
            var want = Mathf.Clamp01(s) * len;
            var at = 0f;
            for (var i = 0; i + 1 < pts.Length; i++)
            {
                var seg = (pts[i + 1] - pts[i]).magnitude;
                if (seg < 0.0001f) continue;
                // The last usable segment always answers. When len is longer than the summed
                // lengths, the point is clamped to the final vertex there and does not overshoot.
                if (at + seg >= want || i + 2 == pts.Length)
                {
                    dir = (pts[i + 1] - pts[i]) / seg;
                    return Vector2.Lerp(pts[i], pts[i + 1], Mathf.Clamp01((want - at) / seg));
                }
                at += seg;
            }
            // Reached only when every segment is too short. The direction then comes from the last
            // pair, and it may be zero.
            dir = (pts[pts.Length - 1] - pts[pts.Length - 2]).normalized;
            return pts[pts.Length - 1];
        }

        public static float Length(Vector2[] pts)
        {
            var at = 0f;
            for (var i = 0; pts != null && i + 1 < pts.Length; i++)
                at += (pts[i + 1] - pts[i]).magnitude;
            return at;
        }

        /// <summary>Brightness of one ball at a distance, on a clock shared with every other ball,
        /// repeating every <see cref="PulsePeriod"/> seconds: a line is several circles and they
        /// must not arrive together.</summary>
        public static float PulseAt(float time, float phase, float distance)
        {
            // Repeat folds the shared clock into one period, and phase shifts it per ball. Every
            // 520 map units of distance delays the peak by a second, and 0.18 s offsets it
            // further. For example, at distance 0 and phase 0 the peak comes 0.18 s into each 1.85
            // s period. The Gaussian's width of 0.11 s makes the flash brief.
            var t = Mathf.Repeat((time - distance / 520f) / PulsePeriod + phase, 1f) * PulsePeriod - 0.18f;
            return Mathf.Exp(-Mathf.Pow(t / 0.11f, 2f));
        }

        /// <summary>One quad of rune art: the UV square of glyph <paramref name="glyph"/> in the
        /// 7-wide, 4-high atlas, spun so it reads along the line.</summary>
        public static void Rune(VertexHelper vh, Vector2 at, Vector2 dir, float size, int glyph, Color c)
        {
            // A fully faded rune adds no vertices at all.
            if (c.a <= 0.004f) return;
            var up = dir * (size * 0.5f);
            var right = new Vector2(-dir.y, dir.x) * (size * 0.5f);
            // Glyphs are read row-major, 7 per row. For example, glyph 9 is column 2 of row 1,
            // with u from 2/7 to 3/7 and v from 0.5 to 0.75.
            var col = glyph % 7;
            var row = glyph / 7;
            var u0 = col / 7f;
            var u1 = (col + 1) / 7f;
            // Sprite UVs are bottom-up; the sheet is drawn top-down, so this row's band is the
            // one between 1 - (row+1)/4 and 1 - row/4.
            var v1 = 1f - row / 4f;
            var v0 = 1f - (row + 1) / 4f;
            var i = vh.currentVertCount;
            vh.AddVert(at - up - right, c, new Vector2(u0, v0));
            vh.AddVert(at - up + right, c, new Vector2(u0, v1));
            vh.AddVert(at + up + right, c, new Vector2(u1, v1));
            vh.AddVert(at + up - right, c, new Vector2(u1, v0));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

        /// <summary>Where a ball starts, derived from its own id so the same line on every layer
        /// is the same line — a per-element random would let the copies drift apart by a ball.</summary>
        public static float Phase(string key)
        {
            // An xorshift over the characters, seeded with a fixed constant. The uint arithmetic
            // wraps, and the same key always gives the same phase in [0, 1). An empty key gives
            // the seed's own value.
            var h = 2654435769u;
            foreach (var c in key) { h += c; h ^= h << 13; h ^= h >> 17; h ^= h << 5; }
            return (h % 10000) / 10000f;
        }

        public static readonly Color CrimsonEnergy = new Color(0.922f, 0.231f, 0.259f);
        public static readonly Color CrimsonHalo = new Color(0.6f, 0.122f, 0.208f);
        public static readonly Color CrimsonCore = new Color(1f, 0.698f, 0.631f);
        public static readonly Color EmeraldWisp = new Color(0.22f, 0.514f, 0.38f);
        public static readonly Color EmeraldEnergy = new Color(0.208f, 0.796f, 0.514f);
        public static readonly Color EmeraldCore = new Color(0.722f, 1f, 0.847f);
        public static readonly Color AmberWisp = new Color(0.706f, 0.576f, 0.365f);
        public static readonly Color AmberEnergy = new Color(0.859f, 0.635f, 0.29f);
        public static readonly Color AmberCore = new Color(1f, 0.894f, 0.647f);
        public static float Radius = DefaultRadius;

        /// <summary>Off until the feature is switched on.</summary>
        public static bool Enabled;

        // === Colour ===

        /// <summary>What the render draws with.</summary>
        public static readonly Color Deep = new Color(0.015f, 0.12f, 0.2f);
        public static readonly Color Mid = new Color(0.03f, 0.7f, 1f);
        public static readonly Color Bright = new Color(0.64f, 0.95f, 1f);
        public static readonly Color Outline = new Color(0.02f, 0.3f, 0.48f);

        public static readonly Color TakenInk = new Color(0.62f, 0.97f, 1f);
        public static readonly Color OpenInk = new Color(0.3f, 0.66f, 0.86f);
        public static readonly Color ShutInk = new Color(0.2f, 0.34f, 0.45f);
        public static readonly Color QueuedInk = new Color(1f, 0.86f, 0.55f);
        public static readonly Color RefundInk = new Color(1f, 0.42f, 0.32f);
    }

    /// <summary>The zones drawn on one layer, with the node and link halos and flows that go with
    /// them, and how the caller reports a node's or a link's state.</summary>
    public class PortalZoneSet
    {
        public Func<string, int> NodeState;
        public Func<object, int> LinkState;
        public bool Live;
        public bool Flat;
        public bool Quiet;

        public readonly List<Zone> Zones = new List<Zone>();
        public readonly List<Halo> Halos = new List<Halo>();
        public readonly List<Flow> Flows = new List<Flow>();

        /// <summary>
        /// With no reporter set, or a null id, a node reads as state 2, taken, which is full force.
        /// </summary>
        public int StateOfNode(string id) =>
            NodeState == null || id == null ? 2 : NodeState(id);

        public int StateOfLink(object link) =>
            LinkState == null || link == null ? 2 : LinkState(link);

        /// <summary>
        /// An index out of range reads as fully faded or unreached, not as an error.
        /// </summary>
        public float FadeOf(int zone) =>
            zone < 0 || zone >= Zones.Count ? 0f : Zones[zone].Body;

        public float ReachOf(int zone, Vector2 p) =>
            zone < 0 || zone >= Zones.Count ? 0f : Zones[zone].Reach(p);

        public class Zone
        {
            public string Id;
            public Vector2 At;
            public float Radius;
            public float Phase;
            public float Fade;
            public bool Want;
            public bool Crimson;
            public bool Emerald;
            public bool Amber;
            public float Inner;

            public float Front => PortalZone.Front(Radius, Fade, Want);
            public float Rim => PortalZone.Rim(Radius, Fade, Want);
            public float Reach(Vector2 p) => PortalZone.Reach(At, Radius, Fade, p, Want);
            public float Body => PortalZone.Body(Fade);
            /// <summary>
            /// A zone is settled once it has reached its target: fully in while wanted, fully out
            /// while not.
            /// </summary>
            public bool Settled => Want ? Fade >= 1f : Fade <= 0f;
        }

        public struct Flow
        {
            public Vector2[] Pts;
            public float Len;
            public float Phase;
            public int Zone;
            public object Link;
        }

        public struct Halo
        {
            public Vector2 At;
            public float Size;
            public float Coverage;
            public float Phase;
            public int Zone;
            public int Overlaps;
            public string Node;
        }
    }

    /// <summary>The fog under each zone of one kind: two slowly turning, gently breathing layers
    /// of the fog texture.</summary>
    public class PortalZoneField : MaskableGraphic
    {
        static readonly Color TintA = new Color(0.286f, 0.847f, 1f);
        static readonly Color TintB = new Color(0.086f, 0.498f, 0.659f);

        public PortalZoneSet Set;
        public bool Crimson;
        public bool Emerald;
        public bool Amber;

        /// <summary>How far the fog reaches past the zone's rim, as a factor of it.</summary>
        public const float Reach = 1.04f;

        public override Texture mainTexture
        {
            get
            {
                var t = Amber ? UiKit.Zone("amber-fog", false) : Emerald ? UiKit.Zone("emerald-fog", false) : Crimson ? UiKit.Zone("crimson-fog", false) : UiKit.ZoneFog;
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
            vh.Clear();
            if (Set == null || !Set.Live || UiKit.ZoneFog == null) return;
            if (Emerald) { EmeraldFog(vh); return; }

            var t = Time.unscaledTime;
            foreach (var z in Set.Zones)
            {
                // Zones this near to gone are skipped so faded circles add no quads.
                if (z.Fade <= 0.002f || !PortalZone.Mine(z, Crimson, Emerald, Amber)) continue;
                var rim = z.Rim;
                var p = z.Phase * Mathf.PI * 2f;
                // The two layers breathe at different rates and by different amounts, offset by
                // the zone's phase. They also turn opposite ways, so they never line up.
                var pulse = 1f + 0.012f * Mathf.Sin(t * 1.1423974f + p);
                var pulse2 = 1f + 0.018f * Mathf.Sin(t * 0.8726647f + p * 1.7f);
                Quad(vh, z.At, rim * Reach * pulse, t * 0.35f + z.Phase * 360f,
                    Crimson || Amber ? new Color(1f, 1f, 1f, (Amber ? 0.21f : 0.22f) * z.Body) : new Color(TintA.r, TintA.g, TintA.b, 0.17f * z.Body));
                Quad(vh, z.At, rim * Reach * 1.03f * pulse2, -t * 0.22f - z.Phase * 360f,
                    Crimson || Amber ? new Color(1f, 1f, 1f, (Amber ? 0.075f : 0.08f) * z.Body) : new Color(TintB.r, TintB.g, TintB.b, 0.08f * z.Body));
            }
        }

        void EmeraldFog(VertexHelper vh)
        {
            var t = Time.unscaledTime;
            foreach (var z in Set.Zones)
            {
                if (z.Fade <= 0.002f || !PortalZone.Mine(z, Crimson, Emerald, Amber)) continue;
                var rim = z.Rim;
                // A ring's fog is drawn only once the rim has passed its hole. Until then there is
                // no band to fill.
                if (rim <= z.Inner + 1f && z.Inner > 0f) continue;
                var p = z.Phase * Mathf.PI * 2f;
                var pulse = 1f + 0.012f * Mathf.Sin(t * 1.1423974f + p);
                var pulse2 = 1f + 0.018f * Mathf.Sin(t * 0.8726647f + p * 1.7f);
                Band(vh, z, rim, rim * Reach * pulse, t * 0.35f + z.Phase * 360f,
                    new Color(1f, 1f, 1f, 0.21f * z.Body));
                Band(vh, z, rim, rim * Reach * 1.03f * pulse2, -t * 0.22f - z.Phase * 360f,
                    new Color(1f, 1f, 1f, 0.075f * z.Body));
            }
        }

        /// <summary>One direction's fog as a ring: vertices fan from the inner radius to
        /// <paramref name="outer"/>, fading at both edges of the band.</summary>
        void Band(VertexHelper vh, PortalZoneSet.Zone z, float outer, float half, float degrees, Color c)
        {
            if (c.a <= 0.003f || half <= 1f) return;
            const int rings = 7, sides = 72;
            // The hole is kept at least one unit inside the outer edge, so the band never inverts.
            // The edge width is 35% of the band, up to 70 units.
            var inner = Mathf.Min(z.Inner, outer - 1f);
            var w = Mathf.Min(70f, (outer - Mathf.Max(0f, inner)) * 0.35f);
            var r0 = Mathf.Max(0f, inner > 0f ? inner : 0f);
            var r1 = outer;
            var u = degrees * Mathf.Deg2Rad;
            var ca = Mathf.Cos(u); var sa = Mathf.Sin(u);
            var s = vh.currentVertCount;
            for (var rr = 0; rr <= rings; rr++)
            {
                var d = Mathf.Lerp(r0, r1, rr / (float)rings);
                var falloff = PortalZone.RingMask(d, inner, outer, w);
                for (var i = 0; i <= sides; i++)
                {
                    var a = i / (float)sides * Mathf.PI * 2f;
                    var p = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
                    // UVs are rotated opposite to the turning angle and scaled by the size of
                    // half. The texture turns and breathes while the vertices stay on the circle.
                    var uv = new Vector2(p.x * ca + p.y * sa, -p.x * sa + p.y * ca) / (2f * half);
                    vh.AddVert(z.At + p, new Color(c.r, c.g, c.b, c.a * falloff), new Vector2(0.5f + uv.x, 0.5f + uv.y));
                }
            }
            for (var rr = 0; rr < rings; rr++)
                for (var i = 0; i < sides; i++)
                {
                    // The grid has sides + 1 vertices per ring, because the seam vertex is
                    // repeated. Each cell joins one ring's vertex to the same one on the next
                    // ring. In all there are (7 + 1) × 73 vertices.
                    var a = s + rr * (sides + 1) + i;
                    vh.AddTriangle(a, a + sides + 1, a + sides + 2);
                    vh.AddTriangle(a, a + sides + 2, a + 1);
                }
        }

        void Quad(VertexHelper vh, Vector2 at, float radius, float degrees, Color c)
        {
            // Tiny or invisible quads are skipped before any vertex is added.
            if (radius <= 1f || c.a <= 0.003f) return;
            var u = degrees * Mathf.Deg2Rad;
            var ca = Mathf.Cos(u);
            var sa = Mathf.Sin(u);
            var px = new Vector2(ca, sa) * radius;
            var py = new Vector2(-sa, ca) * radius;
            var i = vh.currentVertCount;
            vh.AddVert(at - px - py, c, new Vector2(0f, 0f));
            vh.AddVert(at - px + py, c, new Vector2(0f, 1f));
            vh.AddVert(at + px + py, c, new Vector2(1f, 1f));
            vh.AddVert(at + px - py, c, new Vector2(1f, 0f));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }

    }

    /// <summary>The boss's circle itself: a bright ring over the fog, held in step with it.</summary>
    public class PortalZoneRim : MaskableGraphic
    {
        public PortalZoneSet Set;
        public bool Crimson;
        public bool Emerald;
        public bool Amber;
        const float Thick = 3f;

        public override Texture mainTexture
        {
            get { var s = UiKit.White; return s != null ? s.texture : base.mainTexture; }
        }

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Set == null || !Set.Live) return;
            var t = Time.unscaledTime;
            foreach (var z in Set.Zones)
            {
                if (z.Fade <= 0.002f || !PortalZone.Mine(z, Crimson, Emerald, Amber)) continue;
                var rim = z.Rim * 1f;
                // Rims too small to hold the stroke are not drawn.
                if (rim <= Thick + 1f) continue;
                // Where a zone has an inside, two rings: its rim, and the inner edge where a
                // stronger zone sits; the inner one turns the other way.
                var ring = z.Inner > 0f && rim > z.Inner + 2f ? new[] { rim, z.Inner } : new[] { rim };
                foreach (var r in ring)
                {
                    var inner = r < rim;
                    // The dash count comes from the full radius, not the growing rim, so the
                    // dashes stay fixed as the circle opens.
                    var count = PortalZoneRunes.CountOn((inner ? z.Inner : z.Radius) * 1f);
                    var rot = (inner ? -1f : 1f) * t * 0.018f + z.Phase * Mathf.PI * 2f;
                    var seg = Mathf.PI * 2f / count;
                    // The gap at each dash end is 45% of a slot, or 64.6 units of arc where that
                    // is smaller, so gaps stay the same size on big circles.
                    var half = Mathf.Min(seg * 0.45f, 64.6f / r);
                    for (var i = 0; i < count; i++)
                    {
                        var a0 = rot + i * seg + half;
                        var a1 = rot + (i + 1) * seg - half;
                        if (a1 <= a0) continue;
                        // A highlight runs round the ring once every 1 / 0.12 s. It lights a dash
                        // within a tenth of a turn of it, measured round the seam.
                        var phase = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Repeat(Mathf.Repeat(t * 0.12f + z.Phase, 1f) - i / (float)count + 0.5f, 1f) - 0.5f) / 0.1f);
                        var en = Amber ? Color.Lerp(PortalZone.AmberEnergy, PortalZone.AmberCore, phase * phase * 0.55f)
                            : Emerald ? Color.Lerp(PortalZone.EmeraldEnergy, PortalZone.EmeraldCore, phase * phase * 0.5f)
                            : Crimson ? Color.Lerp(PortalZone.CrimsonEnergy, PortalZone.CrimsonCore, phase * phase * 0.6f)
                            : Color.Lerp(PortalZone.Mid, PortalZone.Bright, phase * phase);
                        Arc(vh, z.At, r, a0, a1,
                            new Color(en.r, en.g, en.b, z.Body * (Emerald || Amber ? 0.32f + 0.3f * phase : 0.45f + 0.45f * phase)));
                    }
                }
            }
        }

        static readonly Vector2 Uv = new Vector2(0.5f, 0.5f);

        void Arc(VertexHelper vh, Vector2 at, float r, float from, float to, Color c)
        {
            if (c.a <= 0.004f) return;

            // One quad per 12 map units of arc, between 2 and 24 of them.
            var rec = Mathf.Clamp(Mathf.CeilToInt((to - from) * r / 12f), 2, 24);
            var i = vh.currentVertCount;
            for (var j = 0; j <= rec; j++)
            {
                var a = Mathf.Lerp(from, to, j / (float)rec);
                var p = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // Dimmer at both ends, so a dash does not end in a hard chord.
                var fade = Mathf.Clamp01(Mathf.Min(j, rec - j) / 2f);
                var col = new Color(c.r, c.g, c.b, c.a * Mathf.Lerp(0.35f, 1f, fade));
                vh.AddVert(at + p * (r - Thick / 2f), col, Uv);
                vh.AddVert(at + p * (r + Thick / 2f), col, Uv);
            }
            for (var j = 0; j < rec; j++)
            {
                // Vertices alternate inner and outer along the arc, so each step of two forms one
                // quad from the two pairs.
                var a = i + j * 2;
                vh.AddTriangle(a, a + 1, a + 3);
                vh.AddTriangle(a, a + 3, a + 2);
            }
        }

    }
}
