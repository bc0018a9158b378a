using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// The monolith's influence zone, drawn as two counter-rotating fog layers around each spot.
    /// </summary>
    /// <remarks>
    /// Each layer swells and breathes with its own period, so the motion does not visibly repeat.
    /// Depleted spots use a grey pair of tints and a lower alpha; the crimson variant uses its own
    /// fog texture untinted.
    /// </remarks>
    public sealed class MonolithZoneField : MaskableGraphic
    {
        /// <summary>
        /// One fog pair, rune ring and rim arc set per entry; all three graphics read the same
        /// list, so a change here shows in each after their vertices are dirtied.
        /// </summary>
        public struct Spot
        {
            /// <summary>
            /// R is the spot radius in pixels; Phase offsets every animation of the spot, and a
            /// Phase of 1 turns the ring a full circle.
            /// </summary>
            public Vector2 At; public float R; public float Phase;
            /// <summary>How close the tile is to the active Monolith, 0..1; zero or less counts as full strength.</summary>
            public float Near;
            /// <summary>
            /// Drained spots use the grey tints and a lower alpha in all three layers.
            /// </summary>
            public bool Drained;
        }

        public readonly List<Spot> Spots = new List<Spot>();
        /// <summary>Crimson Monolith: crimson fog and white runes.</summary>
        public bool Crimson;
        internal MonolithZoneRim Rim;
        internal MonolithZoneRunes Runes;

        /// <summary>Half-size of each fog quad relative to the spot radius.</summary>
        private const float Reach = 1.04f;

        /// <summary>
        /// Shows or hides the rim and rune graphics together, toggling each GameObject only when
        /// its state differs, and requests a rebuild only when shown.
        /// </summary>
        public void Echo(bool on = true)
        {
            if (Rim != null) { if (Rim.gameObject.activeSelf != on) Rim.gameObject.SetActive(on); if (on) Rim.SetVerticesDirty(); }
            if (Runes != null) { if (Runes.gameObject.activeSelf != on) Runes.gameObject.SetActive(on); if (on) Runes.SetVerticesDirty(); }
        }

        /// <summary>Fog tints: the active pair and the depleted pair.</summary>
        private static readonly Color TintA = new Color(0.286f, 0.847f, 1f);
        private static readonly Color TintB = new Color(0.086f, 0.498f, 0.659f);
        private static readonly Color SpentA = new Color(0.70f, 0.73f, 0.76f);
        private static readonly Color SpentB = new Color(0.38f, 0.41f, 0.44f);

        /// <summary>Colour of one mark on the ring; <paramref name="sweep"/> is how strongly the passing sweep lights it, 0..1.
        /// Shared by <see cref="MonolithZoneRunes"/> and <see cref="MonolithZoneRim"/> so both agree.</summary>
        internal static Color Ink(bool drained, float sweep, bool crimson = false)
            => crimson
                ? Color.Lerp(PortalZone.CrimsonEnergy, PortalZone.CrimsonCore, sweep * sweep * 0.6f)
                : (drained ? Color.Lerp(SpentB, SpentA, sweep * sweep) : Color.Lerp(PortalZone.Mid, PortalZone.Bright, sweep * sweep));

        /// <summary>
        /// Falls back to the base texture while the fog art is not loaded, so a missing asset never
        /// leaves a null texture.
        /// </summary>
        public override Texture mainTexture { get { var t = Crimson ? UiKit.Zone("crimson-fog", false) : UiKit.ZoneFog; return t != null ? t : base.mainTexture; } }

        protected override void Awake() { base.Awake(); raycastTarget = false; }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // Without the fog texture nothing is drawn; the spot list is kept and appears on the
            // next rebuild.
            if (UiKit.ZoneFog == null) return; // drawn after assets are loaded (TreeWindow)
            var t = Time.unscaledTime;
            const float reach = Reach;
            foreach (var s in Spots)
            {
                var phase = s.Phase * Mathf.PI * 2;
                // Swell and breath use different speeds and phase multipliers, so the two layers
                // never pulse in step.
                var swell = 1 + 0.012f * Mathf.Sin(t * 1.1423974f + phase);
                var breath = 1 + 0.018f * Mathf.Sin(t * 0.8726647f + phase * 1.7f);
                var ta = Crimson ? Color.white : (s.Drained ? SpentA : TintA);
                var tb = Crimson ? Color.white : (s.Drained ? SpentB : TintB);
                // Near at zero or below counts as full strength; a drained spot at full strength
                // gets 0.55, so its first layer alpha is 0.42 * 0.55 = 0.231.
                var far = (s.Drained ? 0.55f : 1f) * Mathf.Clamp01(s.Near <= 0 ? 1f : s.Near); // how much the strength of this Monolith reaches the tile
                // The first layer turns forward at 0.35 degrees per second, starting Phase * 360
                // degrees round.
                Quad(vh, s.At, s.R * reach * swell, t * 0.35f + s.Phase * 360, new Color(ta.r, ta.g, ta.b, 0.42f * far));
                // The second layer is 3% larger and turns backwards, more slowly, at a lower
                // alpha.
                Quad(vh, s.At, s.R * reach * 1.03f * breath, -t * 0.22f - s.Phase * 360, new Color(tb.r, tb.g, tb.b, 0.24f * far));
            }
        }

        /// <summary>
        /// Adds one quad of half-size radius at that angle; d1 and d2 are perpendicular, so the
        /// quad stays square under rotation.
        /// </summary>
        internal void Quad(VertexHelper vh, Vector2 at, float radius, float degrees, Color c)
        {
            // Quads a pixel or less across, or nearly transparent, are skipped and add no
            // vertices.
            if (radius <= 1 || c.a <= 0.003f) return;
            var ang = degrees * Mathf.Deg2Rad;
            var cos = Mathf.Cos(ang); var sin = Mathf.Sin(ang);
            var d1 = new Vector2(cos, sin) * radius;
            var d2 = new Vector2(-sin, cos) * radius;
            var i = vh.currentVertCount;
            vh.AddVert(at - d1 - d2, c, new Vector2(0, 0));
            vh.AddVert(at - d1 + d2, c, new Vector2(0, 1));
            vh.AddVert(at + d1 + d2, c, new Vector2(1, 1));
            vh.AddVert(at + d1 - d2, c, new Vector2(1, 0));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
    }

    /// <summary>
    /// The zone's slowly turning ring of runes.
    /// </summary>
    /// <remarks>
    /// Each spot spells its own word from its phase; a sweep travels round the ring and brightens
    /// the runes it passes. Alpha follows <see cref="MonolithZoneField.Spot.Near"/>, and depleted
    /// spots are drawn fainter.
    /// </remarks>
    public sealed class MonolithZoneRunes : MaskableGraphic
    {
        /// <summary>Radius of the rune ring relative to the spot radius.</summary>
        internal const float Inset = 0.87f;
        /// <summary>Rotation speed of the ring in radians per second; the rim turns with it.</summary>
        internal const float Turn = 0.018f;
        /// <summary>Upper bound on runes per ring.</summary>
        private const int MostRunes = 64;

        internal MonolithZoneField Field;

        /// <summary>Rune size for a ring of radius <paramref name="r"/>.</summary>
        internal static float SizeOn(float r) => Mathf.Clamp(r * 0.16f, 7f, 22f);

        /// <summary>How many runes fit round a ring of radius <paramref name="r"/>.</summary>
        internal static int CountOn(float r) => Mathf.Clamp(
            Mathf.RoundToInt(2 * Mathf.PI * r / (SizeOn(r) * 2.2f)), 8, MostRunes);

        public override Texture mainTexture { get {
            if (Field != null && Field.Crimson && UiKit.Zone("abyssal-runes-white", false) is var w && w != null)
                return w;
            var dark = UiKit.RuneAtlas;
            return dark != null ? dark.texture : base.mainTexture;
        } }
        protected override void Awake() { base.Awake(); raycastTarget = false; }

        private readonly System.Collections.Generic.Dictionary<string, int[]> words = new System.Collections.Generic.Dictionary<string, int[]>();
        /// <summary>The spot's own word, cached by phase.</summary>
        private int[] Word(float phase, int count)
        {
            // Phases differing only past the third decimal share one word.
            var key = phase.ToString("0.###");
            // The word is spelled to MostRunes letters whatever the count, so every ring size
            // reads from the start of the same word; count goes unused.
            return words.TryGetValue(key, out var word) ? word
                : (words[key] = RuneLine.Spell(key + "|рунный монолит", MostRunes));
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Field == null || UiKit.RuneAtlas == null) return; // drawn after assets are loaded
            var t = Time.unscaledTime;
            foreach (var s in Field.Spots)
            {
                // Runes sit on a ring just inside the fog edge; the rim uses the same radius so
                // the arcs line up with them.
                var range = s.R * Inset;
                // For range 100: size is 16, and 2π·100 / 35.2 rounds to 18 runes.
                var count = CountOn(range);
                var size = SizeOn(range);
                var word = Word(s.Phase, count);
                var angle = t * Turn + s.Phase * Mathf.PI * 2;
                for (var i = 0; i < count; i++)
                {
                    var g = word[i % word.Length];
                    // A negative letter leaves an empty slot in the ring.
                    if (g < 0) continue;
                    var a = angle + i / (float)count * Mathf.PI * 2;
                    var u = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    var tangent = new Vector2(-u.y, u.x);
                    // The sweep runs once round the ring every 1/0.12 ≈ 8.3 s and lights slots
                    // within a tenth of the ring of it, measured round the ring, so it passes the
                    // seam between the last slot and index 0 without a jump.
                    var sweep = Mathf.Clamp01(1 - Mathf.Abs(Mathf.Repeat(t * 0.12f + s.Phase - i / (float)count + 0.5f, 1f) - 0.5f) / 0.1f);
                    var c = MonolithZoneField.Ink(s.Drained, sweep, Field.Crimson);
                    PortalZone.Rune(vh, s.At + u * range, tangent, size, g,
                        new Color(c.r, c.g, c.b, (s.Drained ? 0.45f : 0.85f) * (0.55f + 0.45f * sweep) * Mathf.Clamp01(s.Near <= 0 ? 1f : s.Near)));
                }
            }
        }
    }

    /// <summary>
    /// The rim of a Monolith's zone: arc pieces on the rune ring, filling the gaps between the runes.
    /// </summary>
    public sealed class MonolithZoneRim : MaskableGraphic
    {
        /// <summary>
        /// Without a field there is nothing to draw; the rim needs no texture asset, only the plain
        /// white sprite.
        /// </summary>
        internal MonolithZoneField Field;

        public override Texture mainTexture { get { var dot = UiKit.White; return dot != null ? dot.texture : base.mainTexture; } }
        protected override void Awake() { base.Awake(); raycastTarget = false; }

        private const float Thick = 2f;
        private static readonly Vector2 Uv = new Vector2(0.5f, 0.5f);

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Field == null) return;
            var t = Time.unscaledTime;
            foreach (var s in Field.Spots)
            {
                var range = s.R * MonolithZoneRunes.Inset;
                // Uses the same count, rotation and phase as the runes so every arc fills the gap
                // between two neighbouring runes.
                var count = MonolithZoneRunes.CountOn(range);
                var turns = t * MonolithZoneRunes.Turn + s.Phase * Mathf.PI * 2;
                var step = Mathf.PI * 2 / count;
                // The gap left each side is the smaller of 45% of a step and 0.85 of a rune size
                // in radians, so each arc keeps at least a tenth of a step.
                var gap = Mathf.Min(step * 0.45f, MonolithZoneRunes.SizeOn(range) * 0.85f / range);
                for (var i = 0; i < count; i++)
                {
                    var from = turns + i * step + gap;
                    var to = turns + (i + 1) * step - gap;
                    // Skips an arc whose gaps have used up its whole step.
                    if (to <= from) continue;
                    var sweep = Mathf.Clamp01(1 - Mathf.Abs(Mathf.Repeat(t * 0.12f + s.Phase - i / (float)count + 0.5f, 1f) - 0.5f) / 0.1f);
                    var c = MonolithZoneField.Ink(s.Drained, sweep, Field.Crimson);
                    var hereby = Mathf.Clamp01(s.Near <= 0 ? 1f : s.Near);
                    Arc(vh, s.At, range, from, to, new Color(c.r, c.g, c.b, (s.Drained ? 0.3f : 0.6f) * (0.45f + 0.45f * sweep) * hereby));
                }
            }
        }

        /// <summary>
        /// One arc piece as a strip of quads, <see cref="Thick"/> wide, fading towards both ends.
        /// </summary>
        private void Arc(VertexHelper vh, Vector2 at, float r, float from, float to, Color c)
        {
            if (c.a <= 0.004f) return;
            // About one segment per 12 pixels of arc, from 2 to 24; a 60-pixel arc gets 5.
            var parts = Mathf.Clamp(Mathf.CeilToInt((to - from) * r / 12f), 2, 24);
            var v0 = vh.currentVertCount;
            for (var k = 0; k <= parts; k++)
            {
                var a = Mathf.Lerp(from, to, k / (float)parts);
                var u = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                // The two end pairs of vertices fade down to 35% alpha, and inner ones are at full
                // alpha.
                var along = Mathf.Clamp01(Mathf.Min(k, parts - k) / 2f);
                var cc = new Color(c.r, c.g, c.b, c.a * Mathf.Lerp(0.35f, 1f, along));
                vh.AddVert(at + u * (r - Thick / 2), cc, Uv);
                vh.AddVert(at + u * (r + Thick / 2), cc, Uv);
            }
            for (var k = 0; k < parts; k++)
            {
                var i = v0 + k * 2;
                // Vertex pairs are inner then outer, so each segment joins pair k to pair k+1.
                vh.AddTriangle(i, i + 1, i + 3);
                vh.AddTriangle(i, i + 3, i + 2);
            }
        }
    }
}
