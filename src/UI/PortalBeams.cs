using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    /// <summary>
    /// Rune lines of the window: small runes flow along each line, with a burst of runes when points are spent.
    /// </summary>
    /// <remarks>
    /// Lit lines use the bright blue palette, others the grey one; a sweep runs along each line and
    /// brightens the runes it passes. Runes are spaced <see cref="Step"/> pixels apart.
    /// </remarks>
    public class PortalBeams : MaskableGraphic
    {
        /// <summary>
        /// Drawn every rebuild while shown; lines shorter than a pixel are skipped.
        /// </summary>
        public readonly List<Beam> Lines = new List<Beam>();
        /// <summary>Bursts played once, starting at <see cref="FlashAt"/>.</summary>
        public readonly List<Flare> Flares = new List<Flare>();
        /// <summary>
        /// Start time in unscaled seconds; the default is far enough back that no burst plays until
        /// it is set.
        /// </summary>
        public float FlashAt = -999f;
        private const float FlashLife = 1.8f;
        public struct Beam { public Vector2 From, To; public bool Lit; }
        public struct Flare { public Vector2 At; public float Size; public bool Lit; }

        /// <summary>Spacing between runes along the line, in pixels: the step along each line.</summary>
        private const float Step = 34f;
        private const float RuneSize = 30f;
        /// <summary>How fast runes flow along the line, in whole line lengths per second.</summary>
        private const float Flow = 0.05f;
        /// <summary>How far the middle of the line is pulled off the chord, relative to its length.</summary>
        private const float Bow = 0.08f;

        public bool Standalone;
        public bool Shown;
        /// <summary>Fades in while shown and there is something to draw, out otherwise, over 0.2 s.</summary>
        private float fade;
        private void Update()
        {
            // When part of the tree window, it stops updating while that window is closed, keeping
            // its fade where it was.
            if (!Standalone && !TreeWindow.IsOpen) return;
            var target = Shown && (Lines.Count > 0 || Flares.Count > 0) ? 1f : 0f;
            var next = Mathf.MoveTowards(fade, target, Time.unscaledDeltaTime * 5f);
            var changed = !Mathf.Approximately(next, fade);
            fade = next;
            // Rebuilds every frame while visible, and once more on the frame the fade reaches zero
            // so the last image is cleared.
            if (fade > 0 || changed) SetVerticesDirty(); // the flow is animated: while shown, repaint each frame
        }

        /// <summary>How fast the sweep runs along the line.</summary>
        private const float SweepSpeed = 0.33f;
        /// <summary>Width of the sweep, as a fraction of the line.</summary>
        private const float SweepWidth = 0.22f;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (fade <= 0 || UiKit.RuneAtlas == null) return; // drawn after assets are loaded (TreeWindow)
            var t = Time.unscaledTime;
            foreach (var b in Lines) Draw(vh, b, t);
            var age = t - FlashAt;
            // Flares draw only for FlashLife seconds after FlashAt; lines keep drawing regardless.
            if (age < 0 || age > FlashLife) return;
            foreach (var f in Flares) Burst(vh, f, age);
        }

        /// <summary>Runes moving from the beginning of the line towards its end.</summary>
        private void Draw(VertexHelper vh, Beam beam, float t)
        {
            var from = beam.From;
            var to = beam.To;
            var chord = to - from;
            var length = chord.magnitude;
            if (length < 1f) return;
            var across = new Vector2(-chord.y, chord.x).normalized;
            var bow = (from + to) * 0.5f + across * (length * Bow);
            // One rune per Step pixels, from 4 to 220; a 340-pixel line gets 10.
            var count = Mathf.Clamp(Mathf.RoundToInt(length / Step), 4, 220);
            Color dim = beam.Lit ? LitDim : DimDim, core = beam.Lit ? LitCore : DimCore, bright = beam.Lit ? LitBright : DimBright;
            var strength = (beam.Lit ? 1f : 0.62f) * fade;
            // each rune that wraps round from the end takes the next letters of the line's word
            var period = Mathf.Repeat(t * Flow, 1f);
            var word = Word(beam);
            for (var i = 0; i < count; i++)
            {
                // raw runs past 1 as the flow advances; ride counts the wraps, so a rune that
                // wrapped takes a letter count places further on.
                var raw = i / (float)count + period;
                var ride = Mathf.FloorToInt(raw);
                var s = raw - ride;
                // The double modulo keeps the index non-negative.
                var glyph = word[((i + ride * count) % word.Length + word.Length) % word.Length];
                if (glyph < 0) continue;
                var center = Point(from, bow, to, s);
                // Direction is taken from a point 1% further on; near the end the two points
                // coincide and the chord direction is used.
                var ahead = Point(from, bow, to, Mathf.Min(1f, s + 0.01f));
                across = ahead - center;
                var along = across.sqrMagnitude > 1e-6f ? across.normalized : (to - from).normalized;
                // The sweep cycles over 1.5 units while the line spans 1, so it starts a quarter
                // off the line and leaves a pause before repeating.
                var sweep = Mathf.Clamp01(1 - Mathf.Abs(Mathf.Repeat(t * SweepSpeed, 1.5f) - 0.25f - s) / SweepWidth);
                var breathing = 0.5f + 0.5f * Mathf.Sin(t * 2.4f + i * 1.7f);
                var c = Color.Lerp(Color.Lerp(dim, core, 0.55f + 0.45f * breathing), bright, sweep * sweep);
                var a = strength * Ends(s) * (0.55f + 0.45f * sweep);
                Rune(vh, center, along, RuneSize, glyph, new Color(c.r, c.g, c.b, a));
                // a wider, fainter copy behind as glow
                Rune(vh, center, along, RuneSize + 6, glyph, new Color(c.r, c.g, c.b, a * (0.3f + 0.4f * sweep)));
            }
        }

        /// <summary>
        /// The burst when the tile's points are spent: a ring of runes spreading out from the
        /// flare's centre, shrinking and fading over <see cref="FlashLife"/>.
        /// </summary>
        private void Burst(VertexHelper vh, Flare flare, float age)
        {
            var lit = flare.Lit;
            Color c = lit ? LitCore : DimCore, b = lit ? LitBright : DimBright;
            // The burst word is keyed by the flare's rounded position, so a flare at a given spot
            // always spells the same runes.
            var word = RuneLine.Spell(flare.At.x.ToString("0") + "," + flare.At.y.ToString("0"), 12);
            var p = age / FlashLife;
            if (p <= 0 || p >= 1) return;
            // Ease-out: the ring spreads fast at first, reaching 0.7 to 2.6 times the flare size.
            var ease = 1 - (1 - p) * (1 - p);
            var size = flare.Size * Mathf.Lerp(0.7f, 2.6f, ease);
            var a = (lit ? 0.95f : 0.5f) * (1 - p) * (1 - p) * fade;
            for (var i = 0; i < word.Length; i++)
            {
                var glyph = word[i];
                if (glyph < 0) continue;
                var angle = i / (float)word.Length * Mathf.PI * 2;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var cc = Color.Lerp(c, b, 1 - p);
                Rune(vh, flare.At + dir * size, new Vector2(-dir.y, dir.x), flare.Size * 0.42f * Mathf.Lerp(1f, 0.7f, p), glyph,
                    new Color(cc.r, cc.g, cc.b, a));
            }
        }

        /// <summary>
        /// One spelled word per directed line, keyed by the coordinates of its ends.
        /// </summary>
        private readonly Dictionary<string, int[]> words = new Dictionary<string, int[]>();
        private int[] Word(Beam beam)
        {
            // Coordinates are rounded to whole pixels; reversing a line gives a different key and
            // word.
            var key = beam.From.x.ToString("0") + "|" + beam.From.y.ToString("0") + "|" + beam.To.x.ToString("0") + "|" + beam.To.y.ToString("0");
            return words.TryGetValue(key, out var word) ? word : (words[key] = RuneLine.Spell(key, 24));
        }

        /// <summary>Fades a rune in at the beginning of the line and out at its end.</summary>
        private static float Ends(float s) => Mathf.SmoothStep(0, 1, Mathf.Clamp01(Mathf.Min(s, 1 - s) / 0.12f));

        /// <summary>Point on the quadratic curve between the two ends, with <paramref name="bow"/> as its control point.</summary>
        private static Vector2 Point(Vector2 a, Vector2 bow, Vector2 b, float s)
        {
            // Clamped so callers can pass s slightly beyond the ends.
            s = Mathf.Clamp01(s);
            var k = 1 - s;
            return k * k * a + 2 * k * s * bow + s * s * b;
        }

        private void Rune(VertexHelper vh, Vector2 at, Vector2 dir, float size, int glyph, Color c)
        {
            if (c.a <= 0.004f) return; // nearly transparent runes add nothing but fill rate
            var up = dir * (size / 2);
            var side = new Vector2(-dir.y, dir.x) * (size / 2);
            // The atlas is 7 columns by 4 rows; glyph 0 is the top-left cell, so valid glyphs are
            // 0 to 27.
            var col = glyph % 7;
            var row = glyph / 7;
            var x0 = col / 7f; var x1 = (col + 1) / 7f;
            var y1 = 1 - row / 4f; var y0 = 1 - (row + 1) / 4f;
            var i = vh.currentVertCount;
            vh.AddVert(at - up - side, c, new Vector2(x0, y0));
            vh.AddVert(at - up + side, c, new Vector2(x0, y1));
            vh.AddVert(at + up + side, c, new Vector2(x1, y1));
            vh.AddVert(at + up - side, c, new Vector2(x1, y0));
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
        /// <summary>
        /// The lit palette is public so it can be recoloured; the grey one is fixed.
        /// </summary>
        public Color LitDim = new Color32(0x0A, 0x48, 0x6E, 0xFF), LitCore = new Color32(0x2A, 0xD8, 0xFF, 0xFF), LitBright = new Color32(0xE0, 0xFD, 0xFF, 0xFF);
        private static readonly Color DimDim = new Color32(0x24, 0x2A, 0x30, 0xFF), DimCore = new Color32(0x60, 0x6C, 0x76, 0xFF), DimBright = new Color32(0xA8, 0xB4, 0xBE, 0xFF);

        public override Texture mainTexture { get { var a = UiKit.RuneAtlas; return a != null ? a.texture : base.mainTexture; } }
        protected override void Awake() { base.Awake(); raycastTarget = false; }
    }
}
