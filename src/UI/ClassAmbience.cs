/*
 * Builds lazily cached procedural textures for backdrop motes (feather, spark streak, honey
 * bubble, star sparkle) and a tiling nebula cloud, and maps class keys to a mote kind for each
 * layer. A caller picks a kind with KindOf, SkyOf or InnerOf, then TextureOf turns the kind into a
 * texture; reading a texture property builds its pixels on first use and keeps the result in a
 * static field. Nebula is cached by its lit colour only, and a colour change destroys the old
 * texture and builds a new one. The nebula's noise runs through Fbm, then Value, then Hash, all
 * periodic so the result tiles. Every texture is applied with makeNoLongerReadable set, so its
 * pixels cannot be read back on the CPU afterwards.
 */
using System;
using UnityEngine;

namespace PassiveTree.UI
{
    // Procedural ambience textures + the per-class motif palettes.
    public static class ClassAmbience
    {
        /// <summary>
        /// Shared by all three key maps, so the raven class resolves the same way in each layer.
        /// </summary>
        public const string Raven = "asc_raven";
        /// <summary>
        /// Main-layer kind; any key not listed, null included, falls through to Pollen.
        /// </summary>
        public static AmbienceMotes.Kind KindOf(string key) => key switch
        {
            "asc-gatesguard" => AmbienceMotes.Kind.Runes,
            "asc-soulkeeper" => AmbienceMotes.Kind.Lanterns,
            Raven            => AmbienceMotes.Kind.FeatherBurst, // feather burst
            _ => AmbienceMotes.Kind.Pollen,
        };
        /// <summary>
        /// Only the raven key changes the sky layer; every other key gets Stars.
        /// </summary>
        public static AmbienceMotes.Kind SkyOf(string key) => key switch
        {
            Raven            => AmbienceMotes.Kind.FeatherSky,   // feather embers rising from below
            _ => AmbienceMotes.Kind.Stars,
        };
        /// <summary>
        /// Inner-layer kind; unlisted keys get Pollen, matching the KindOf default.
        /// </summary>
        public static AmbienceMotes.Kind InnerOf(string key) => key switch
        {
            "asc-forge-master"=> AmbienceMotes.Kind.Sparks,       // forge sparks
            "asc-mead-reaver" => AmbienceMotes.Kind.Bubbles,      // mead foam
            "asc-gatesguard"  => AmbienceMotes.Kind.InnerRunes,   // warded runes
            "asc-soulkeeper"  => AmbienceMotes.Kind.Wisps,        // drifting spirit motes
            Raven             => AmbienceMotes.Kind.Feathers,     // drifting plumage
            _ => AmbienceMotes.Kind.Pollen,
        };

        // Mote styles that render with the Feather texture.
        public static bool IsFeather(AmbienceMotes.Kind k) =>
            k == AmbienceMotes.Kind.Feathers
            || k == AmbienceMotes.Kind.FeatherBurst
            || k == AmbienceMotes.Kind.FeatherSky;
        /// <summary>
        /// Explicit kinds are matched before the IsFeather guard, and anything left gets Sparkle.
        /// Both rune kinds return null when UiKit.RuneAtlas is null. Returning Feather, Bubble,
        /// Streak or Sparkle builds that texture on its first request.
        /// </summary>
        public static Texture TextureOf(AmbienceMotes.Kind k) => k switch
        {
            AmbienceMotes.Kind.InnerRunes => UiKit.RuneAtlas?.texture,         // glyph chars
            AmbienceMotes.Kind.Wisps      => Bubble,                           // soft spirit orbs
            AmbienceMotes.Kind.Bubbles    => Bubble,
            AmbienceMotes.Kind.Sparks     => Streak,
            AmbienceMotes.Kind.Runes      => UiKit.RuneAtlas?.texture,         // glyph chars
            AmbienceMotes.Kind.Lanterns   => Bubble,                           // soft warm glow
            _ when IsFeather(k)           => Feather,                          // drifting plumage
            _ => Sparkle,
        };

        // Feather palette: a dark plume, a lighter upper vane and a bright rim that
        // lights the rachis (quill down the middle) and the vane edges.
        static readonly Color BodyLow = new Color32(22, 28, 39, 255);   // raven plume, deep slate
        static readonly Color BodyHigh = new Color32(48, 60, 84, 255);  // highlighted upper vane
        static readonly Color Rim = new Color32(194, 205, 222, 255);    // polished-steel rachis + barb glow

        /// <summary>
        /// Null until Feather is first read, then reused for every later read.
        /// </summary>
        static Texture2D feather;
        // Thin vector feather, 32x128: a central rachis along the length plus a
        // tapered vane with a banded shimmer and bright edges. RGB + alpha so
        // additive blending and tinting work.
        public static Texture2D Feather
        {
            get
            {
                if (feather != null) return feather;
                const int W = 32, H = 128;
                var px = new Color[W * H];
                for (int y = 0; y < H; y++)
                    for (int x = 0; x < W; x++)
                    {
                        // With H = 128, u runs from 0.5/128 to 127.5/128. SetPixels fills rows
                        // from the bottom, so the butt is the bottom row and the tip the top.
                        float u = (y + 0.5f) / H;        // 0 butt .. 1 tip, along the quill
                        float v = (x + 0.5f) / W;        // across the vane
                        // The centre line bows from 0.5 at both ends to 0.57 at mid-length.
                        float w = 0.5f + 0.07f * Mathf.Sin(Mathf.PI * u); // gentle curve
                        float d = v - w;                 // distance from the curve line
                        // s picks the side of the rachis, so the two halves get different widths
                        // and a different shimmer phase.
                        float s = d < 0 ? -1f : 1f;      // one side of the rachis or the other
                        // Vane mass (for glow): tapered plume width, absent at the butt.
                        float mass = u < 0.14f ? 0f
                            : Mathf.Sin(Mathf.PI * Mathf.Pow((u - 0.14f) / 0.86f, 0.75f)) * (s > 0 ? 0.42f : 0.34f);
                        // Soft vane edge: 0 outside the half-width, rising to 1 about 1/14 ≈ 0.07
                        // inside it.
                        float body = Mathf.Clamp01((mass - Mathf.Abs(d)) * 14f);
                        // Slanted barb bands between 0.44 and 1, slanted because they depend on
                        // both length and distance from the rachis.
                        float part = 0.72f + 0.28f * Mathf.Sin((u * 46f - Mathf.Abs(d) * 34f) * Mathf.PI);
                        // Gaps in the vane: alpha only dips where this sine nears zero, and the s
                        // offset puts the gaps at different heights on each side.
                        float asym = Mathf.Clamp01(Mathf.Abs(Mathf.Sin(u * 7.3f + s)) * 4f);
                        // Quill line about 0.035 of the width to each side of the curve, stopped
                        // at u ≥ 0.97 so the tip ends in vane.
                        float rachis = Mathf.Clamp01(1f - Mathf.Abs(d) / 0.035f) * (u < 0.97f ? 1f : 0f);
                        // Brightest at the vane boundary and gone 0.07 inside it. Example: 0.035
                        // inside gives body 0.49 and edge 0.49·0.5 ≈ 0.25.
                        float edge = body * Mathf.Clamp01(1f - (mass - Mathf.Abs(d)) / 0.07f);
                        float lit = Mathf.Max(edge, rachis * 0.85f);
                        // Base colour runs from BodyLow at the butt to BodyHigh at the tip, is
                        // darkened by up to 15% in the bands, then pulled toward Rim by lit.
                        Color c = Color.Lerp(Color.Lerp(BodyLow, BodyHigh, Mathf.Clamp01((u - 0.14f) / 0.86f)) * (0.85f + 0.15f * part), Rim, lit);
                        // The vane body, the edge glow and the rachis all contribute.
                        c.a = Mathf.Clamp01(Mathf.Max(body * (0.55f + 0.45f * asym) * 0.95f, Mathf.Max(edge, rachis)));
                        px[y * W + x] = c;
                    }
                // Mipmapped, and Apply(true, true) builds the mip chain and drops the CPU copy.
                feather = new Texture2D(W, H, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp, name = "ClassFeather",
                };
                feather.SetPixels(px); feather.Apply(true, true); return feather;
            }
        }

        // Ember lozenge: a tiny bright lens stretched along X by the 4:1 texture,
        // so a mote reads as a streaking spark without a Trail Renderer.
        static Texture2D streak;
        public static Texture2D Streak
        {
            get
            {
                if (streak != null) return streak;
                const int W = 64, H = 16; // 4:1
                var px = new Color[W * H];
                for (int x = 0; x < W; x++)
                    for (int y = 0; y < H; y++)
                    {
                        // nx and ny span -1..1 on both axes, so the circle drawn in these units
                        // stretches 4:1 when the 64×16 texture is shown at its own aspect.
                        float nx = (x + 0.5f) / W * 2f - 1f;
                        float ny = (y + 0.5f) / H * 2f - 1f;
                        float r = Mathf.Sqrt(nx * nx + ny * ny);
                        // Radial falloff: 1 at the centre and 0 at r ≥ 1, so corners are clear.
                        // Example: nx = 0.5, ny = 0 gives 0.5^1.6 ≈ 0.33.
                        float head = Mathf.Pow(Mathf.Clamp01(1f - r), 1.6f);
                        // Extra falloff across the short axis only, which thins the lens toward
                        // its top and bottom.
                        float fade = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(ny)), 1.5f);
                        // White RGB leaves all colour to the tint the mote is drawn with.
                        px[y * W + x] = new Color(1, 1, 1, head * fade);
                    }
                streak = new Texture2D(W, H, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, name = "ClassStreak",
                };
                streak.SetPixels(px);
                streak.Apply(false, true); return streak;
            }
        }

        static Texture2D bubble;

        // Warm honey bubble: a bright heart, a wide body glow and a soft rim falloff.
        // Near-white RGB that turns warmer away from the heart.
        public static Texture2D Bubble // honey bubble
        {
            get
            {
                if (bubble != null) return bubble;
                const int S = 64;
                var px = new Color[S * S];
                float radius = S / 2f;
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float dx = (x + 0.5f - radius) / radius;
                        float dy = (y + 0.5f - radius) / radius;
                        // Corners exceed 1, where falloff clamps alpha to 0.
                        float r2 = dx * dx + dy * dy;           // 0 centre, 1 edge
                        // Despite its name, this term drops fastest and forms the small bright
                        // heart. Example r2 = 0.09 gives about 0.14.
                        float wide = Mathf.Exp(-r2 * 22f);      // heart: luminous halo
                        // Broad glow: exp(-0.405) ≈ 0.67 of its 0.45 peak at r2 = 0.09.
                        float core = Mathf.Exp(-r2 * 4.5f) * 0.45f; // wide body glow
                        // Full alpha out to r = 5/6, then a linear fade to 0 at the edge.
                        float falloff = Mathf.Clamp01((1f - Mathf.Sqrt(r2)) * 6f);
                        // gold stays 1 while wide ≥ 1/1.4, that is r below about 0.12. Beyond
                        // that, green falls toward 0.88 and blue toward 0.65, warming the rim.
                        float gold = Mathf.Clamp01(wide * 1.4f); // whiter near the heart
                        px[y * S + x] = new Color(
                            1f,
                            1f - 0.12f * (1f - gold),
                            1f - 0.35f * (1f - gold),
                            Mathf.Clamp01(wide + core) * falloff);
                    }
                bubble = new Texture2D(S, S, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, name = "ClassHoney",
                };
                bubble.SetPixels(px);
                bubble.Apply(false, true); return bubble;
            }
        }

        // Nebula field: a 512^2 domain-warped fractal-noise cloud, thresholded and
        // smoothed so the mass is a few clouds rather than haze, with a brighter
        // nucleus where a second density field peaks. Seamless on both axes (value
        // noise over the torus) and mipmapped. Rebuilt when the lit colour changes.
        static Texture2D nebula;
        /// <summary>
        /// Lit colour of the current nebula, compared with Color ==. The dim colour is not part of
        /// the key.
        /// </summary>
        static Color nebulaFor = Color.clear;
        /// <summary>
        /// Returns the cached texture unless lit differs. A rebuild destroys the old texture, so
        /// references still held to it become destroyed objects.
        /// </summary>
        public static Texture2D Nebula(Color lit, Color dim)
        {
            if (nebula != null && nebulaFor == lit) return nebula;
            if (nebula != null) UnityEngine.Object.Destroy(nebula);
            const int S = 512;
            var px = new Color32[S * S];
            // Color times float also scales alpha, but only RGB is used because alpha is computed
            // separately below.
            var ember = Color.Lerp(dim, lit, 0.3f) * 0.32f; // the cloud mass itself: dim, tinted
            var glow = Color.Lerp(lit, Color.white, 0.1f) * 0.75f; // the nucleus, near the lit color
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // u and v step 1/512 and stop short of 1, so the next tile starts where value
                    // noise wraps back to 0.
                    float u = x / (float)S, v = y / (float)S;
                    // Domain warp: churns the cloud without breaking the seamless
                    // tiling (the warp offsets are themselves periodic fbm).
                    float wu = Fbm(u + 0.31f, v + 0.77f, 4, 3) * 0.35f;
                    float wv = Fbm(u + 0.53f, v + 0.11f, 4, 3) * 0.35f;
                    // The cloud mass: thresholded noise, soft-edged.
                    float n = Fbm(u + wu, v + wv, 4, 6);
                    // Cut at 0.46 and full at about 0.88. Example n = 0.6: 0.336, then smoothstep
                    // gives about 0.26.
                    float mass = Mathf.Clamp01((n - 0.46f) * 2.4f);
                    mass = mass * mass * (3f - 2f * mass);
                    // The nucleus: a second, higher-frequency and sharper-peaked
                    // density field inside the mass.
                    float core = Mathf.Clamp01((Fbm(u * 1f + wv, v + wu, 8, 4) - 0.55f) * 3f);
                    // The weight can reach 1.2, which Color.Lerp clamps to 1.
                    Color col = Color.Lerp(ember, glow, Mathf.Pow(mass, 1.6f) * 0.8f + core * 0.4f);
                    // Alpha peaks at 0.85 when both mass and core are 1.
                    float a = Mathf.Clamp01(mass * 0.6f + core * 0.25f);
                    // The byte casts truncate the fraction of each channel.
                    px[y * S + x] = new Color32((byte)(col.r * 255), (byte)(col.g * 255), (byte)(col.b * 255), (byte)(a * 255));
                }
            // Repeat wrapping lets the texture tile, and trilinear filtering blends between the
            // mips built by Apply(true, true).
            nebula = new Texture2D(S, S, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, name = "ClassNebula",
            };
            nebula.SetPixels32(px);
            nebula.Apply(true, true);
            // Recorded only after the build completes, so the next call with the same lit colour
            // returns the cache.
            nebulaFor = lit;
            return nebula;
        }

        // Star sparkle: a glowing core, a faint halo and four soft diffraction
        // spikes along the axes. White RGB + alpha, like the other textures.
        static Texture2D sparkle;
        public static Texture2D Sparkle
        {
            get
            {
                if (sparkle != null) return sparkle;
                const int S = 64;
                var px = new Color[S * S];
                float radius = S / 2f;
                for (int y = 0; y < S; y++)
                    for (int x = 0; x < S; x++)
                    {
                        float dx = (x + 0.5f - radius) / radius;
                        float dy = (y + 0.5f - radius) / radius;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        // Solid core out to r ≈ 0.45, squared so it fades softly.
                        float core = Mathf.Pow(Mathf.Clamp01(1f - r * 2.2f), 2f);
                        float halo = Mathf.Pow(Mathf.Clamp01(1f - r), 3f) * 0.35f;
                        // Two bands about 1/14 of the half-size wide along each axis, each fading
                        // linearly along its length. Both are scaled by 0.8 and meet in the
                        // centre.
                        float spike = (Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(dx) * 14f), 2f) * Mathf.Clamp01(1f - Mathf.Abs(dy))
                            + Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(dy) * 14f), 2f) * Mathf.Clamp01(1f - Mathf.Abs(dx))) * 0.8f;
                        // The (1 - 0.6r) factor dims the spike tips to 40% at the edge. Core plus
                        // spikes clamp the centre to 1.
                        px[y * S + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(core + halo + spike * (1f - r * 0.6f)));
                    }
                sparkle = new Texture2D(S, S, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, name = "ClassSparkle",
                };
                sparkle.SetPixels(px);
                sparkle.Apply(false, true); return sparkle;
            }
        }

        // Periodic (tileable) value noise + fbm, for the nebula field.

        // Integer hash -> 0..1 (deterministic across clients: no RNG involved).
        static float Hash(int x, int y)
        {
            // Integer products wrap in C#'s default unchecked context. The result depends only on
            // x and y.
            uint h = (uint)(x * 374761393 + y * 668265263);
            h = (h ^ (h >> 13)) * 1274126177u;
            // The low 24 bits are divided by 0xFFFFFF, giving 0..1 inclusive.
            return ((h ^ (h >> 16)) & 0xFFFFFF) / (float)0xFFFFFF;
        }

        // Value noise with period `p` in lattice cells (integer, wraps on itself) so
        // the texture tiles seamlessly.
        static float Value(float u, float v, int p)
        {
            // Period p must be positive, because the modulo below divides by it.
            float x = u * p, y = v * p;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            // Smoothstep fade, so neighbouring cells join without a crease.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // Wraps negative cells into 0..p-1.
            int ax = ((x0 % p) + p) % p, ay = ((y0 % p) + p) % p;
            // The last cell blends into cell 0. Example p = 6, u = 0.99: x = 5.94, ax = 5, bx = 0.
            int bx = (ax + 1) % p, by = (ay + 1) % p;
            return Mathf.Lerp(Mathf.Lerp(Hash(ax, ay), Hash(bx, ay), fx),
                              Mathf.Lerp(Hash(ax, by), Hash(bx, by), fx), fy);
        }

        /// <summary>
        /// Octave amplitudes halve from 0.5, and dividing by their sum keeps the result in 0..1.
        /// With 4 octaves the sum is 0.9375.
        /// </summary>
        static float Fbm(float u, float v, int period, int oct)
        {
            float sum = 0f, amp = 0.5f, norm = 0f;
            for (int i = 0; i < oct; i++)
            {
                sum += Value(u, v, period) * amp;
                norm += amp;
                amp *= 0.5f;
                // A doubled integer period still repeats once per unit, so the sum tiles like each
                // octave.
                period *= 2; // each octave tiles too (period doubles)
            }
            return sum / norm;
        }
    }

}
