using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // A line of runes drawn as quads from the shared rune atlas (7 columns x 4 rows).
    //
    // Each rune is tinted between deep teal and bright cyan, not a flat colour. A
    // bright wave sweeps along the line, and a slow pulse and a slight flicker run
    // per rune, so the writing looks alive. A negative entry in Letters is a space:
    // it advances the layout but draws nothing.
    public class RuneLine : MaskableGraphic
    {
        /// <summary>
        /// Must match the atlas layout: glyph g sits at column g % 7, row g / 7.
        /// </summary>
        public const int Columns = 7, Rows = 4, Glyphs = Columns * Rows;
        public const float Advance = 0.5f;                  // a letter's advance, in cell heights
        /// <summary>
        /// At Size 26 with no Spacing a letter advances 13 px and a space 6.5 px.
        /// </summary>
        public const float SpaceAdvance = 0.5f;             // a space advances half a letter

        public float Spacing;                               // extra gap between rune cells, in pixels

        public const float SweepSpeed = 0.34f;
        public const float SweepWidth = 0.2f;
        public const float Flow = 2.45f;
        public const float Pulse = 0.42f;
        public const float Flicker = 0.07f;

        public override Texture mainTexture
        {
            get
            {
                var s = UiKit.RuneAtlas;
                // Without the atlas OnPopulateMesh draws nothing, so this fallback is never
                // sampled for runes.
                return s != null ? s.texture : base.mainTexture;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            // Runes do not take clicks.
            raycastTarget = false;
        }

        // The shimmer moves every frame, so the mesh is rebuilt while there is
        // something to draw.
        void Update()
        {
            if (Letters.Length == 0 || Alpha <= 0f) return;
            SetVerticesDirty();
        }

        // Colours the tint is mixed between: deep teal, bright cyan and a pale highlight.
        static readonly Color Dark   = new Color32(10, 72, 110, 255);
        public static readonly Color Mid    = new Color32(42, 216, 255, 255);
        public static readonly Color Bright = new Color32(224, 253, 255, 255);

        // Advance of one letter, in pixels.
        public float Step { get { return Size * Advance + Spacing; } }

        // Width the whole line occupies, in pixels.
        public float Width
        {
            get
            {
                float w = 0f;
                for (int i = 0; i < Letters.Length; i++)
                    w += Letters[i] < 0 ? Step * SpaceAdvance : Step;
                // The last letter carries no trailing gap: three letters at Size 26 and Spacing 2
                // give 3 x 15 - 2 = 43 px.
                return Letters.Length > 0 ? w - Spacing : 0f;
            }
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (Letters.Length == 0 || Alpha <= 0f || UiKit.RuneAtlas == null) return;

            float now = Time.unscaledTime;

            float step = Step;
            // One letter at Size 26 gives Width 13 and a quad from -13 to 13, centred on the
            // pivot.
            float x = -Width * 0.5f - Size * Advance * 0.5f;   // centred, each letter's quad at its own cell
            for (int i = 0; i < Letters.Length; i++)
            {
                int g = Letters[i];
                // Indices of 28 or more are skipped like a space rather than read past the atlas.
                if (g < 0 || g >= Glyphs) { x += step * SpaceAdvance; continue; }

                // Position along the line from 0 to 1; a single rune sits at the middle.
                float point = Letters.Length <= 1 ? 0.5f : (float)i / (Letters.Length - 1);

                // A bright streak sweeping along the line, over and over.
                float sweep = 1f - Mathf.Abs(Mathf.Repeat(now * SweepSpeed, 1f + SweepWidth * 2f) - SweepWidth - point) / SweepWidth;
                // The streak's centre runs from -0.2 to 1.2, past both ends, and repeats about
                // every 4.1 s (1.4 / 0.34); runes within 0.2 of it are lit.
                float wave = Mathf.Clamp01(sweep);

                // A slow per-rune pulse keeps the outer letters from sitting dead.
                float pulse = 0.5f + 0.5f * Mathf.Sin(now * Flow + i * 1.7f);

                // A slight per-rune flicker.
                float flk = 1f - Flicker * Mathf.Abs(Mathf.Sin(now * 9.3f + i * 3.1f));

                // The pulse sets the base tint, the wave lifts it towards the highlight;
                // squared so the lift is a narrow streak, not a uniform lift.
                float depth = Mathf.Clamp01(0.62f + Pulse * pulse);
                Color c = Color.Lerp(Color.Lerp(Dark, Mid, depth), Bright, wave * wave);
                // Between 90% and 100% of Alpha, less a flicker of up to 7%.
                float a = Alpha * flk * (0.9f + 0.1f * wave);

                Quad(vh, new Vector2(x, 0f), Size, g, new Color(c.r, c.g, c.b, a));

                // A second, softer quad a touch larger gives each rune a halo without
                // costing a material.
                float halo = Size * 1.18f;
                // Shifted left by half the extra width to stay centred on the rune: at Size 26 the
                // halo is 30.68 wide, moved 2.34 px.
                Quad(vh, new Vector2(x - (halo - Size) * 0.5f, 0f), halo, g,
                     new Color(c.r, c.g, c.b, a * (0.36f + 0.4f * wave)));

                x += step;
            }
        }

        // One rune as a quad, with the atlas frame for its glyph.
        void Quad(VertexHelper vh, Vector2 at, float size, int glyph, Color32 c)
        {
            int gx = glyph % Columns;
            int gy = glyph / Columns;

            // UVs in the atlas's space: row 0 is the top row, so v counts down.
            float u0 = (float)gx / Columns, u1 = (float)(gx + 1) / Columns;
            // Glyph 9 is column 2, row 1: u from 2/7 to 3/7, v from 0.5 to 0.75.
            float vHi = 1f - (float)gy / Rows, vLo = 1f - (float)(gy + 1) / Rows;

            float half = size * 0.5f;
            // First index of this quad, so the triangles address only its own four vertices.
            int v = vh.currentVertCount;
            vh.AddVert(new Vector3(at.x,        at.y - half), c, new Vector2(u0, vLo));
            vh.AddVert(new Vector3(at.x,        at.y + half), c, new Vector2(u0, vHi));
            vh.AddVert(new Vector3(at.x + size, at.y + half), c, new Vector2(u1, vHi));
            vh.AddVert(new Vector3(at.x + size, at.y - half), c, new Vector2(u1, vLo));
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v, v + 2, v + 3);
        }

        // Deals a fixed run of runes from a text: the same text always gives the same
        // line, with the odd space inside it (never at either end).
        public static int[] Spell(string source, int length = 18)
        {
            // An empty line draws nothing and stops rebuilding its mesh.
            if (string.IsNullOrEmpty(source)) return new int[0];

            uint state = 2772213271u;
            // Every character is folded into the state, so the whole text decides the line.
            foreach (char ch in source) state = Next(state + ch);

            var letters = new int[length];
            for (int i = 0; i < length; i++)
            {
                state = Next(state + (uint)i * 0x9E3779B9u);
                // About one draw in eleven becomes a space, never at index 0 or the last; every
                // other entry is 0 to 27, inside the atlas.
                letters[i] = (state >> 3) % 11u == 0u && i > 0 && i < length - 1 ? -1 : (int)(state % 28u);
            }
            return letters;
        }

        /// <summary>
        /// Xorshift step with shifts 13, 17 and 5.
        /// </summary>
        static uint Next(uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return state;
        }

        // Glyph indices into the atlas; a negative entry is a space.
        public int[] Letters = new int[0];
        public float Size = 26f;
        public float Alpha = 1f;
    }
}
