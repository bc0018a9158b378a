/*
 * Holds a fixed table of looks for each ground kind and turns them into materials on demand. A
 * look covers colour, fill, particle layers, shards, light, sounds, wave cue and stream colour. Of
 * maps a GroundType to its table entry, so every other member reads and writes the same shared
 * Look instances. MaterialFor uses the shared surface shader when it loads. Otherwise it copies
 * GroundTelegraph.Shared, and failing that it tints a Sprites/Default material that uses a
 * generated disc texture. Each result is cached on the look. BelowParticles can lower the render
 * queue of surface materials already made and of later ones.
 */
using UnityEngine;

namespace PassiveTree
{
    public static class GroundLooks
    {
        /// <summary>
        /// Mutable per-kind record. Entries live in a static array and Of returns the same object
        /// each time, so runtime assignments to Material, StreamMaterial and OrbMaterial are seen
        /// by every caller for that kind.
        /// </summary>
        public sealed class Look
        {
            public Color Tone;
            /// <summary>
            /// Written to _Fill on both the surface-shader material and the telegraph copy; the
            /// sprite fallback ignores it.
            /// </summary>
            public float  Fill;
            /// <summary>
            /// Read only by the telegraph-copy path, as _MistOpacity.
            /// </summary>
            public float  Mist;
            public float  Soft = 0f;     // 0 → чёткие обводы, больше → размытые
            public float  Rim  = 1f;     // насколько тёмной сделать кромку
            /// <summary>
            /// Enabled as a shader keyword only on surface-shader materials; null enables none, and
            /// two looks share the same keyword.
            /// </summary>
            public string Keyword;
            /// <summary>
            /// Passed as _Glow only to surface-shader materials.
            /// </summary>
            public float  Glow = 1f;

            public GroundFxSpec[]     Fx;        // накладные частицы
            public GroundShardSpec    Shards;    // ледяные кристаллы по площади
            public bool               Arcs;      // электрожгутики
            public Color              LightColor;
            public float              LightIntensity; // свет этой зоны
            public string[]           Loop;      // циклический звук площадки
            public float              LoopVolume = 0.3f;
            public string[]           Pops;      // случайные хлопки
            public float              PopsEvery;
            public string[]           Accents;   // редкие резкие звуки
            public WaveFx.Cue Onset;   // сигнал общей волны для этой зоны
            /// <summary>
            /// Once set, whether by Use or by MaterialFor, MaterialFor returns it as is and no
            /// longer applies Tone, Fill or the other values.
            /// </summary>
            public UnityEngine.Material Material; // свой материал для каждого вида (_UseTex для террейн-текстур)
            public Color              Stream;    // цвет потока энергии к земле

            public UnityEngine.Material StreamMaterial; // материал потока
            public UnityEngine.Material OrbMaterial;    // материал шарика
        }

        /// <summary>
        /// Particle layers for the first look; each spec's From lists several effect names in
        /// order.
        /// </summary>
        private static readonly GroundFxSpec[] fire =
        {
            // пламя
            new GroundFxSpec { Name = "flames", From = new[] { "Fire/flames (1)", "fx_CinderFire_Burn/fire", "Fader_DroppedFire_AOE/Burning" },
                Rate = 2.2f, Cap = 70, Life = new Vector2(0.7f, 1.3f), Size = new Vector2(0.45f, 1.15f), Up = new Vector2(0.25f, 0.75f),
                Side = 0.15f, Gravity = -0.05f,
                Tint = new Color(1f, 0.92f, 0.85f, 0.95f), Far = 50 },
            // искры, поднимающиеся над пожаром
            new GroundFxSpec { Name = "embers", From = new[] { "Fire/sparcs (1)", "fx_CinderFire_Burn/Sparks" },
                Rate = 1.4f, Cap = 45, Life = new Vector2(1.4f, 2.6f), Size = new Vector2(0.03f, 0.07f), Up = new Vector2(0.6f, 1.6f),
                Side = 0.35f, Lift = 0.10f,
                Tint = new Color(1f, 0.72f, 0.35f, 1f), Far = 40 },
            // дым сверху
            new GroundFxSpec { Name = "smoke", From = new[] { "fx_CinderFire_Burn/Big Smoke", "vfx_dragon_ice_hit/smoke" },
                Rate = 0.11f, Cap = 9, Life = new Vector2(2.6f, 4f), Size = new Vector2(1.1f, 2.1f), Up = new Vector2(0.45f, 0.9f),
                Side = 0.2f, Lift = 0.7f,
                Tint = new Color(0.2f, 0.17f, 0.15f, 0.3f), Far = 60 },
        };

        /// <summary>
        /// Particle layers for the second look, which also scatters shards.
        /// </summary>
        private static readonly GroundFxSpec[] frost =
        {
            new GroundFxSpec { Name = "cold mist", From = new[] { "fx_fenring_icenova/ground_poof", "vfx_dragon_ice_hit/smoke", "fx_frostcloud" },
                Rate = 0.32f, Cap = 14, Life = new Vector2(2.5f, 4f), Size = new Vector2(0.9f, 1.7f), Up = new Vector2(0.01f, 0.06f),
                Side = 0.28f, Lift = 0.15f, Edge = 0.3f, Tint = new Color(0.86f, 0.94f, 1f, 0.26f),
                Far = 50 },
            new GroundFxSpec { Name = "frost sparkle", From = new[] { "fx_fenring_icenova/poff sparks", "vfx_dragon_ice_hit/vfx_ice_hit" },
                Rate = 0.5f, Cap = 12, Life = new Vector2(0.4f, 0.9f), Size = new Vector2(0.03f, 0.06f), Up = new Vector2(0.05f, 0.25f),
                Side = 0.05f, Lift = 0.08f, Tint = new Color(0.9f, 0.97f, 1f, 1f),
                Far = 30 },
        };

        private static readonly GroundFxSpec[] shock =
        {
            new GroundFxSpec { Name = "static sparks", From = new[] { "vfx_HitSparks", "fx_fenring_icenova/poff sparks" },
                Rate = 1.3f, Cap = 30, Life = new Vector2(0.15f, 0.4f), Size = new Vector2(0.03f, 0.08f), Up = new Vector2(0.3f, 1.5f),
                Side = 0.9f, Lift = 0.05f, Gravity = 0.6f,
                Tint = new Color(0.62f, 0.82f, 1f, 1f), Far = 35 },
        };

        private static readonly GroundFxSpec[] poison =
        {
            new GroundFxSpec { Name = "toxic fog", From = new[] { "bonemass_aoe/ooz (1)", "vfx_swamp_mist/vfx_swamp_mist" },
                Rate = 0.2f, Cap = 8, Life = new Vector2(4.5f, 7f), Size = new Vector2(1.0f, 1.9f), Up = new Vector2(0.01f, 0.04f),
                Side = 0.08f, Lift = 0.12f,
                Tint = new Color(0.32f, 0.5f, 0.16f, 0.20f), Far = 55 },
            new GroundFxSpec { Name = "rising mist", From = new[] { "vfx_swamp_mist/vfx_swamp_mist", "bonemass_aoe/ooz (1)" },
                Rate = 0.32f, Cap = 9, Life = new Vector2(2.2f, 3.4f), Size = new Vector2(0.35f, 0.7f), Up = new Vector2(0.25f, 0.5f),
                Side = 0.05f, Lift = 0.08f, Edge = 0.35f, Tint = new Color(0.42f, 0.78f, 0.2f, 0.38f),
                Far = 45 },
            new GroundFxSpec { Name = "bubbles", From = new[] { "bonemass_aoe/splash_overtime", "bonemass_aoe/wetsplsh" },
                Rate = 0.35f, Cap = 8, Life = new Vector2(0.6f, 1f), Size = new Vector2(0.1f, 0.26f), Up = new Vector2(0.05f, 0.2f),
                Side = 0.03f, Lift = 0.02f, Gravity = 0.5f,
                Tint = new Color(0.36f, 0.62f, 0.16f, 0.7f), Far = 35 },
            new GroundFxSpec { Name = "ripples", From = new[] { "vfx_tar_surface/ring" }, Rate = 0.3f, Cap = 7,
                Life = new Vector2(1.6f, 2.6f), Size = new Vector2(0.3f, 0.7f), Lift = 0.04f,
                Tint = new Color(0.42f, 0.7f, 0.22f, 0.5f), Far = 35 },
        };

        /// <summary>
        /// A single ripple layer for the last look, which has no light or sounds.
        /// </summary>
        private static readonly GroundFxSpec[] blood =
        {
            new GroundFxSpec { Name = "blood ripples", From = new[] { "vfx_tar_surface/ring" }, Rate = 0.12f, Cap = 5, Life = new Vector2(1.2f, 2f), Size = new Vector2(0.35f, 0.7f), Lift = 0.04f, Tint = new Color(0.30f, 0.03f, 0.025f, 0.35f), Far = 30 },
        };

        /// <summary>
        /// Indexed directly by the integer value of GroundType. Reordering entries changes which
        /// kind gets which look, and out-of-range values fall onto the first or last entry.
        /// </summary>
        private static readonly GroundLooks.Look[] looks =
        {
            new Look { Tone = new Color(1.00f, 0.50f, 0.20f), Fill = 0.60f, Mist = 0.34f,
                Fx = fire, LightColor = new Color(1f, 0.55f, 0.22f), LightIntensity = 1.6f,
                // треск костра
                Loop = new[] { "sfx_fire_loop", "sfx_EternalPyre_Fire_Loop", "sfx_trollfire_fire_loop" }, LoopVolume = 0.32f,
                Onset = WaveFx.Cue.EmberTrail, Stream = new Color(1.0f, 0.62f, 0.26f) },
            new Look
            {
                Tone = new Color(0.62f, 0.86f, 1.00f), Fill = 0.70f, Mist = 0.22f, Keyword = "_KIND_FROST", Glow = 0.6f,
                    Fx = frost,
                    Shards = new GroundShardSpec { From = new[] { "dragon_ice_projectile", "hatchling_cold_projectile" },
                    Length = new Vector2(0.12f, 0.40f), PerM2 = 1.1f, Max = 24, Min = 5,
                    Tint = new Color(0.70f, 0.86f, 1f, 0.68f), Emission = new Color(0.03f, 0.08f, 0.13f) },
                    Loop = new[] { "sfx_frostcore_idle_loop", "sfx_malicious_ice_loop" }, LoopVolume = 0.16f,
                    Onset = WaveFx.Cue.CrystalBorn, Stream = new Color(0.66f, 0.90f, 1.0f),
            },
            new Look { Tone = new Color(0.82f, 0.84f, 1.00f), Fill = 0.55f, Mist = 0.26f, Keyword = "_KIND_SHOCK",
                Fx = shock, Arcs = true, LightColor = new Color(0.55f, 0.72f, 1f), LightIntensity = 0.9f,
                Pops = new[] { "sfx_weapons_lightning_chain", "sfx_weapons_lightning_impact" }, PopsEvery = 1.1f,
                Onset = WaveFx.Cue.LinkBreak, Stream = new Color(0.78f, 0.82f, 1.0f) },
            new Look { Tone = new Color(0.42f, 0.78f, 0.18f), Fill = 0.50f, Mist = 0.34f, Soft = 0.35f, Rim = 0.85f,
                Keyword = "_KIND_PUDDLE", Fx = poison,
                LightColor = new Color(0.50f, 0.95f, 0.30f), LightIntensity = 0.45f,
                Pops = new[] { "sfx_blobtar_idle", "sfx_oozebomb_explode" }, PopsEvery = 3.5f,
                Onset = WaveFx.Cue.SporeBorn, Stream = new Color(0.60f, 0.95f, 0.30f) },
            new Look { Tone = new Color(0.36f, 0.035f, 0.03f), Fill = 0.42f, Mist = 0.14f, Soft = 0.30f, Rim = 0.65f,
                Keyword = "_KIND_PUDDLE", Glow = 0f, Fx = blood, Onset = WaveFx.Cue.BleedPool, Stream = new Color(0.85f, 0.12f, 0.10f) },
        };

        /// <summary>
        /// Clamps instead of throwing. With five entries, a value of 7 reads entry 4 and a value of
        /// -1 reads entry 0.
        /// </summary>
        public static Look Of(GroundType t) => looks[Mathf.Clamp((int)t, 0, looks.Length - 1)];

        /// <summary>Свой материал вида земли.</summary>
        public static void Use(GroundType t, Material m) => Of(t).Material = m;

        /// <summary>Текстуры поверхности и свечения для вида земли;
        /// false, если материал вида их не поддерживает.</summary>
        public static bool UseTextures(GroundType t, Texture surface, Texture glow = null, float metresPerTile = 2f)
        {
            // May build and cache the material as a side effect. Returns false when no material
            // could be made or when it lacks _UseTex, as with the telegraph copy and the sprite
            // fallback.
            var m = MaterialFor(t);
            if (m == null || !m.HasProperty("_UseTex")) return false;
            m.SetTexture("_SurfaceTex", surface);
            // A null glow leaves any earlier _GlowTex in place.
            if (glow != null) m.SetTexture("_GlowTex", glow);
            m.SetFloat("_TexScale", metresPerTile);
            // A null surface still returns true but switches texturing off through _UseTex.
            m.SetFloat("_UseTex", surface != null ? 1f : 0f);
            return true;
        }

        /// <summary>Отдельный материал для потока и для шарика.</summary>
        public static void UseStream(GroundType t, Material stream, Material orb = null)
        { Of(t).StreamMaterial = stream; Of(t).OrbMaterial = orb; }

        /// <summary>
        /// Uses Unity's overloaded null test, so a destroyed assigned material also falls back to
        /// InfusionLook.Glow().
        /// </summary>
        public static Material StreamMaterialFor(GroundType t)
        { var l = Of(t); return l.StreamMaterial != null ? l.StreamMaterial : InfusionLook.Glow(); }

        public static Material OrbMaterialFor(GroundType t)
        { var l = Of(t); return l.OrbMaterial != null ? l.OrbMaterial : InfusionLook.Glow(); }


        public const string SurfacePath = "Assets/PT/Shaders/PoVGroundSurface.shader";
        public const string IcePath = "Assets/PT/Shaders/PoVGroundIce.shader";
        /// <summary>
        /// The asked flags make each lookup run at most once; a null result is cached as well, so a
        /// missing shader is never retried.
        /// </summary>
        static Shader ice; static bool iceAsked;
        static Shader surface; static bool surfaceAsked;

        /// <summary>
        /// Starts just past Unity's opaque range, which ends at 2500. BelowParticles may only lower
        /// it.
        /// </summary>
        static int surfaceQueue = 2501;
        /// <summary>
        /// Only surface-shader materials are tracked, so BelowParticles never moves telegraph
        /// copies, sprite fallbacks or materials assigned through Use.
        /// </summary>
        static readonly System.Collections.Generic.List<Material> ownSurfaces = new System.Collections.Generic.List<Material>();

        public static Shader Ice
        {
            get
            {
                if (iceAsked) return ice;
                iceAsked = true;
                // Headless runs get null without loading. Because the flag is already set, the
                // property stays null for the process.
                if (Env.Headless) return null;
                var s = Bundles.Shader(IcePath, "PoV/GroundIce");
                // An unsupported shader is treated the same as a missing one.
                return ice = s != null && s.isSupported ? s : null;
            }
        }

        /// <summary>Общий шейдер поверхности для всех видов земли (PoVGroundSurface.shader)
        /// или null, если его нет или он не поддержан.</summary>
        public static Shader Surface
        {
            get
            {
                if (surfaceAsked) return surface;
                surfaceAsked = true;
                if (Env.Headless) return null;
                var s = Bundles.Shader(SurfacePath, "PoV/GroundSurface");
                if (s == null || !s.isSupported)
                {
                    // Logged only on the first read, since the flag is set before this branch.
                    Plugin.Log?.LogWarning("[Земля] шейдера PoV/GroundSurface нет или он не поддержан - участки рисуются заливкой");
                    return null;
                }
                return surface = s;
            }
        }

        /// <summary>Настраивает порядок отрисовки, чтобы земля была под частицами.</summary>
        internal static void BelowParticles(int particleQueue)
        {
            // Aims one below the particle queue but not below AlphaTest (2450). A particle queue
            // of 3000 gives 2999, which is not below 2501, so nothing changes. A particle queue of
            // 2400 gives 2450, which moves all tracked surfaces to 2450.
            int q = Mathf.Max((int)UnityEngine.Rendering.RenderQueue.AlphaTest, particleQueue - 1);
            if (q >= surfaceQueue) return;
            surfaceQueue = q;
            foreach (var m in ownSurfaces) if (m != null) m.renderQueue = q;
        }
        /// <summary>
        /// Built once and copied for each kind, so every fallback material shares the disc texture.
        /// </summary>
        static Material fallbackBase;
        static Texture2D disc;

        public static Material MaterialFor(GroundType t)
        {
            var look = Of(t);
            if (look.Material != null) return look.Material;

            Material m;
            var mesh = Surface;
            // GroundTelegraph.Shared is read only when the surface shader is unavailable.
            var old = mesh == null ? GroundTelegraph.Shared : null;
            if (mesh != null)
            {
                // свой экземпляр материала для каждого вида
                m = new Material(mesh) { name = "PT_Ground_" + t };
                if (look.Keyword != null) m.EnableKeyword(look.Keyword);
                m.SetColor("_Color",    look.Tone);
                m.SetFloat("_Glow",     look.Glow);
                m.SetFloat("_Fill",     look.Fill);
                m.SetFloat("_Soft",     look.Soft);
                // Uses the current queue, so a material created after BelowParticles already sits
                // below particles.
                m.renderQueue = surfaceQueue;
                // Registered so that later BelowParticles calls can move it.
                ownSurfaces.Add(m);
            }
            else if (old != null)
            {
                // new Material(old) copies the shared material's properties at this moment; later
                // changes to GroundTelegraph.Shared do not reach this copy.
                m = new Material(old) { name = "PT_Ground_" + t };
                m.SetColor("_Color",         look.Tone);
                m.SetFloat("_Fill",          look.Fill);
                m.SetFloat("_MistOpacity",   look.Mist);
                // These four values are set only here, on the copy, and are not part of Look.
                m.SetFloat("_RuneOpacity",   0f);
                m.SetFloat("_Progress",      0f);
                m.SetFloat("_Flash",         0f);
                m.SetFloat("_Calm",          1f);
            }
            else
            {
                if (fallbackBase == null)
                {
                    var s = Shader.Find("Sprites/Default");
                    // Returns null without caching anything, so the next call tries again;
                    // UseTextures then reports false.
                    if (s == null) return null;
                    fallbackBase = new Material(s) { name = "PT_Ground_Fallback" };
                    fallbackBase.mainTexture = Disc();
                }
                m = new Material(fallbackBase) { name = "PT_Ground_" + t };
                // Tone colours are built from three components and have alpha 1; the fallback
                // forces 0.55 so the tinted disc is partly see-through.
                var c = look.Tone; c.a = 0.55f;
                m.color = c;
            }

            // Materials outlive scene loads, because the cache on the static Look would otherwise
            // point at destroyed objects.
            Object.DontDestroyOnLoad(m);
            look.Material = m;
            return m;
        }

        // мягкое круглое пятно с неровной кромкой по краям
        static Texture2D Disc()
        {
            // Generated once and shared by the fallback base material.
            if (disc != null) return disc;
            const int n = 128;
            disc = new Texture2D(n, n, TextureFormat.RGBA32, true) { name = "PT_GroundDisc" };
            disc.wrapMode = TextureWrapMode.Clamp;
            var col = new Color32[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    // Maps pixel centres to the range -1 to 1. For example, x = 0 gives 0.5 / 128
                    // * 2 - 1 ≈ -0.992, and x = 127 gives ≈ 0.992.
                    float u = (x + 0.5f) / n * 2f - 1f, v = (y + 0.5f) / n * 2f - 1f;
                    float r = Mathf.Sqrt(u * u + v * v);
                    float ang = Mathf.Atan2(v, u);
                    // Wobbly rim radius made of seven- and thirteen-lobed sine terms. It ranges
                    // from 0.86 to 1.00 around the 0.93 mean.
                    float edge = 0.93f + 0.04f * Mathf.Sin(ang * 7f) + 0.03f * Mathf.Sin(ang * 13f + 1.3f);
                    // Alpha is zero outside the unit circle and fades to zero over the last 0.06
                    // of radius. Inside that, it rises from 0.6 to 1.0 across the band from edge
                    // minus 0.35 to edge. At the centre the result is 0.6. At r = 0.97 with edge
                    // 0.93 the band factor is 1 and the fade is 0.5, giving 0.5.
                    float a = r > 1f ? 0f : Mathf.Clamp01((1f - r) / 0.06f) *
                        (0.6f + 0.4f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(edge - 0.35f, edge, r)));
                    // Pixels are white with only alpha varying, so m.color alone sets the hue.
                    col[y * n + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            disc.SetPixels32(col);
            // Builds mipmaps and marks the texture non-readable, which releases its CPU-side pixel
            // copy.
            disc.Apply(true, true);
            Object.DontDestroyOnLoad(disc);
            return disc;
        }
    }
}
