/*
 * Builds, animates and recycles the visual of one blade wave. Send packs the launch values into a
 * versioned package and routes it, and Receive unpacks it on each client, drops it when the camera
 * is too far away and calls Spawn. On first use Spawn paints the textures, builds the materials
 * and the curved sail mesh, then takes a rig from the pool (or builds one) and sets its colours,
 * particles and scale for the chosen look. Each frame Update moves the rig one step along the
 * ground, cuts the step short where it is blocked, and reshapes and repaints it. End then runs a
 * short closing fade, and Recycle returns the rig to the pool; Harmony postfixes register the
 * handler, prewarm rigs for the local player and empty the pool when the scene goes away.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// What a blade wave looks like: layered bands of coloured light on the
    /// game's own particle shaders, with trails, sparks, mist and bursts.
    /// It follows the ground with `BladeWaves.Follow` and stops where
    /// `BladeWaves.Blocked` says it is stopped, the same route the damage takes.
    /// </summary>
    public sealed class BladeWaveLook : MonoBehaviour
    {
        /// <summary>
        /// RPC name, also used as the name of every rig's root GameObject.
        /// </summary>
        private const string Rpc = "PT_BladeWave";
        /// <summary>
        /// The ZRoutedRpc instance the handler was registered on; comparing it with the live
        /// instance makes Register do nothing until another instance appears, and HookNet sets it
        /// back to null when ZNet wakes.
        /// </summary>
        private static ZRoutedRpc registered;

        /// <summary>
        /// Counters of waves spawned and of rigs ever built; Allocated also counts the prewarmed
        /// rigs, and it only grows when Spawn finds the pool empty.
        /// </summary>
        internal static int Flown;
        internal static int Allocated;
        /// <summary>
        /// Waves still travelling; a wave leaves on End, on Recycle or when destroyed, and SceneEnd
        /// empties the list.
        /// </summary>
        internal static readonly List<BladeWaveLook> Alive = new List<BladeWaveLook>();
        /// <summary>
        /// Bit mask of the parts that are drawn: 1 sail layers, 2 tip trails, 4 spark and mist
        /// shedding plus lightning lines, 8 ground puffs, 16 bursts. The default -1 has every bit
        /// set, so every part shows.
        /// </summary>
        internal static int Only = -1;
        /// <summary>
        /// Most recently spawned wave, cleared by SceneEnd.
        /// </summary>
        internal static BladeWaveLook Last;

        // --- materials ---------------------------------------------------

        private static Material glowMat;
        /// <summary>
        /// Each material pairs one painted texture with an additive or alpha-blended particle
        /// shader; all are built once in Materials and shared by every rig, and per-wave colour
        /// goes through property blocks instead.
        /// </summary>
        private static Material bodyMat;
        private static Material energyMat;
        private static Material edgeMat;
        private static Material sparkMat;
        private static Material glintMat;
        private static Material softAddMat;
        private static Material softBlendMat;
        private static Material lineMat;
        private static Material dropMat;

        /// <summary>
        /// White textures whose alpha holds the painted masks behind the materials above.
        /// </summary>
        private static Texture2D glowTex;
        private static Texture2D bodyTex;
        private static Texture2D energyTex;
        private static Texture2D edgeTex;
        private static Texture2D dotTex;
        private static Texture2D glintTex;
        private static Texture2D softTex;
        private static Texture2D lineTex;

        // --- the sail ----------------------------------------------------

        private const int Seg = 24;
        /// <summary>
        /// The sail bends through this many degrees and is cut into Seg quads; Sail, ArcPoint, the
        /// trail tips and the lightning lines all read the same arc, so changing these reshapes all
        /// of them together.
        /// </summary>
        private const float Arc = 110f;

        /// <summary>
        /// Built last in Materials, so a null sail means the shaders were not found; Spawn and
        /// Prewarm test it and give up.
        /// </summary>
        private static Mesh sail;
        /// <summary>
        /// Set on the first call to Materials even when that call fails, so a missing shader is
        /// reported once and never looked for again.
        /// </summary>
        private static bool looked;

        // --- one instance ------------------------------------------------

        private MeshRenderer glowR, bodyR, energyR, energy2R, edgeR;
        /// <summary>
        /// Transform of the glow layer, kept so Spawn can scale the halo apart from the other
        /// layers.
        /// </summary>
        private Transform glowT;
        /// <summary>
        /// Two trails: index 0 is placed near the start of the arc and index 1 near its end by
        /// Spawn.
        /// </summary>
        private readonly List<TrailRenderer> trails = new List<TrailRenderer>();
        /// <summary>
        /// Two lightning lines drawn in the rig's local space; Arcs refills their points.
        /// </summary>
        private readonly LineRenderer[] arcs = new LineRenderer[2];
        /// <summary>
        /// Renderers that take the daylight tint once per Spawn; the five sail layers are not here
        /// because Paint tints them every frame.
        /// </summary>
        private readonly List<Renderer> lifted = new List<Renderer>();

        private ParticleSystem sparks;
        private ParticleSystem mist;
        private ParticleSystem ground;
        private ParticleSystem burst;
        /// <summary>
        /// One block reused for every SetPropertyBlock call; it is cleared before each use, so no
        /// value carries over from one renderer to the next.
        /// </summary>
        private static MaterialPropertyBlock block;
        /// <summary>
        /// Points per lightning line; it also sizes the shared arcPts buffer.
        /// </summary>
        private const int ArcPoints = 14;
        /// <summary>
        /// Curves shared by all rigs and made on the first Rig call: trail width tapers from 1 to
        /// 0, shrink falls from 1 to 0.15, and swell and pop rise past 1 late in a particle's life.
        /// </summary>
        private static AnimationCurve trailWidth;
        private static AnimationCurve shrink;
        private static AnimationCurve swell;
        private static AnimationCurve pop;

        /// <summary>
        /// Launch point; positions along the path are from + dir * distance, with the height
        /// carried apart in y.
        /// </summary>
        private Vector3 from;
        private Vector3 dir;
        private Vector3 baseScale;
        private float speed;
        private float range;
        /// <summary>
        /// Current height of the wave, taken each step from Follow and from the stopping point when
        /// blocked.
        /// </summary>
        private float y;
        /// <summary>
        /// Time.time at Spawn; the age measured from it drives the reach, the birth spring and the
        /// texture scroll.
        /// </summary>
        private float born;
        /// <summary>
        /// Distance already covered along dir, never more than range.
        /// </summary>
        private float travelled;
        /// <summary>
        /// Random value from 0 to 100 per wave, so flicker noise and the edge pulse differ between
        /// waves.
        /// </summary>
        private float seed;
        /// <summary>
        /// Time at which the lightning lines are next redrawn.
        /// </summary>
        private float nextArc;
        private BladeWaves.Look look;
        /// <summary>
        /// Look clamped into an index of the elements table.
        /// </summary>
        private int li;
        /// <summary>
        /// Set by End; from then on Update runs only the closing fade and the wait for particles to
        /// die.
        /// </summary>
        private bool ending;
        /// <summary>
        /// Fade value at the moment End ran, so the closing fade starts from the brightness the
        /// wave already had.
        /// </summary>
        private float endFade = 1f;
        /// <summary>
        /// True once the closing fade has switched the sail layers off.
        /// </summary>
        private bool hidden;
        /// <summary>
        /// False until the first frame in which the wave moves; the emission rates are only set
        /// then.
        /// </summary>
        private bool armed;
        /// <summary>
        /// Taken at Spawn from the Only mask: detailOn from bit 4 and groundOn from bit 8, applied
        /// when the wave is armed.
        /// </summary>
        private bool detailOn;
        private bool groundOn;
        /// <summary>
        /// Time.time when End ran; the closing fade and the recycle timeout count from it.
        /// </summary>
        private float endAt;
        /// <summary>
        /// Spark and mist settings for the current look; a mist Shed with a null Mat means this
        /// look has no mist.
        /// </summary>
        private Shed sparkShed;
        private Shed mistShed;
        /// <summary>
        /// Inactive rigs ready for reuse: Recycle pushes, Spawn pops and Prewarm fills up to six.
        /// </summary>
        private static readonly Stack<BladeWaveLook> pool = new Stack<BladeWaveLook>();

        // --- the look of a material --------------------------------------

        private sealed class Element
        {
            /// <summary>
            /// Palette and motion of one look: Body, Energy and Edge colour the sail layers, Detail
            /// and Detail2 tint the particles, BodyAlpha is the body layer's opacity, Flicker how
            /// deep brightness dips and Flow how fast the textures scroll.
            /// </summary>
            public Color Body;
            public Color Energy;
            public Color Edge;
            public Color Detail;
            public Color Detail2;
            public float BodyAlpha;
            public float Flicker;
            public float Flow;
        }

        /// <summary>
        /// Indexed by the look's integer value, clamped in Spawn, so a look past the end uses the
        /// last entry; for example Flicker 0.30 lets the flickering layers dip to 70% brightness.
        /// </summary>
        private static readonly Element[] elements =
        {
            new Element { Body = Hex("#8FA6BF"), Energy = Hex("#C9D6E6"), Edge = Hex("#F4F8FF"),
                Detail = Hex("#E8EEF6"), Detail2 = Hex("#9FB0C4"), BodyAlpha = 0.50f, Flicker = 0.08f, Flow = 1.0f },
            new Element { Body = Hex("#F2500C"), Energy = Hex("#FFA030"), Edge = Hex("#FFF0C8"),
                Detail = Hex("#FFB040"), Detail2 = Hex("#FF5A10"), BodyAlpha = 0.55f, Flicker = 0.30f, Flow = 1.6f },
            new Element { Body = Hex("#2E9BFF"), Energy = Hex("#8ADCFF"), Edge = Hex("#F0FBFF"),
                Detail = Hex("#E6F8FF"), Detail2 = Hex("#BFE6FF"), BodyAlpha = 0.55f, Flicker = 0.06f, Flow = 0.7f },
            new Element { Body = Hex("#5B6BFF"), Energy = Hex("#B9C8FF"), Edge = Hex("#FFFFFF"),
                Detail = Hex("#DCE6FF"), Detail2 = Hex("#8FA0FF"), BodyAlpha = 0.50f, Flicker = 0.35f, Flow = 2.4f },
            new Element { Body = Hex("#4DB81A"), Energy = Hex("#B0FF40"), Edge = Hex("#EEFFC8"),
                Detail = Hex("#A8F040"), Detail2 = Hex("#3E8F18"), BodyAlpha = 0.55f, Flicker = 0.10f, Flow = 0.8f },
            new Element { Body = Hex("#8FD8F0"), Energy = Hex("#DDF6FF"), Edge = Hex("#FFFFFF"),
                Detail = Hex("#E8FAFF"), Detail2 = Hex("#B8C8FF"), BodyAlpha = 0.45f, Flicker = 0.12f, Flow = 0.6f },
            new Element { Body = Hex("#A80E16"), Energy = Hex("#FF2A2A"), Edge = Hex("#FFC4B8"),
                Detail = Hex("#5A0406"), Detail2 = Hex("#E0141C"), BodyAlpha = 0.62f, Flicker = 0.10f, Flow = 1.2f },
        };

        // how bright the scene is right now, measured from the game's own
        // environment (ambient + the sun's intensity x colour) and turned
        // into a gain between 1 and 3, re-read at most twice a second.

        private static float boost = 1f;
        /// <summary>
        /// Time of the last measurement; -1 makes the first call measure.
        /// </summary>
        private static float boostAt = -1f;

        /// <summary>
        /// Worked example: ambient luminance 0.2 plus a white sun at intensity 1 gives light 1.2
        /// and a gain of 0.7 + 1.3 * 1.2 = 2.26. In darkness 0.7 is clamped up to 1, and any light
        /// from about 1.77 up gives the cap of 3.
        /// </summary>
        private static float Boost()
        {
            // Cached for half a second, so Spawn and every Paint call in that time share one
            // reading.
            if (Time.time - boostAt < 0.5f) return boost;
            boostAt = Time.time;
            float light = Lum(RenderSettings.ambientLight);
            EnvMan e = EnvMan.instance;
            // The sun only counts while its light component is enabled.
            if (e != null && e.m_dirLight != null && e.m_dirLight.enabled)
                light += e.m_dirLight.intensity * Lum(e.m_dirLight.color);
            boost = Mathf.Clamp(0.7f + 1.3f * light, 1f, 3f);
            return boost;
        }

        /// <summary>
        /// Perceived brightness of a colour, with green weighted most and blue least; alpha is
        /// ignored.
        /// </summary>
        private static float Lum(Color c)
        {
            return 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
        }

        /// <summary>
        /// Diagnostic text naming the shaders actually picked and the gain; it does not call Boost,
        /// so it shows the last gain measured.
        /// </summary>
        internal static string Shaders
        {
            get
            {
                if (!looked) return "not looked" + string.Format(", daylight boost x{0:0.0#}", boost);
                return (bodyMat == null ? "none" : bodyMat.shader.name) + " / " +
                    (edgeMat == null ? "none" : edgeMat.shader.name) +
                    string.Format(", daylight boost x{0:0.0#}", boost);
            }
        }

        // --- one copy for everyone ---------------------------------------

        private static void Register()
        {
            // Nothing to do before the network exists or when the handler is already registered on
            // this instance.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, delegate(long sender, ZPackage pkg)
            {
                // A bad package is logged instead of throwing into the RPC dispatch.
                try { Receive(pkg); }
                catch (Exception e) { LogOnce.Say("[BladeWaveLook]", "receive: " + e.Message, true); }
            });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>
        /// Packs one wave and routes it; the wave is drawn only in Receive, whether that is reached
        /// over the network or called directly below.
        /// </summary>
        public static void Send(Vector3 from, Vector3 dir, float roll, BladeWaves.Look look,
            float half, float halfHeight, float speed, float range)
        {
            // Registering here also covers sends made before any player has spawned.
            Register();
            ZPackage pkg = new ZPackage();
            // Format version first; Receive drops packages with a version below 1, and the fields
            // after it must be read in exactly this order.
            pkg.Write(1);
            pkg.Write(from);
            pkg.Write(dir);
            pkg.Write(roll);
            pkg.Write((int)look);
            pkg.Write(half);
            pkg.Write(halfHeight);
            pkg.Write(speed);
            pkg.Write(range);
            // Without a routed-RPC instance the package is read back locally, so the wave still
            // shows.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
            else
            {
                // Writing left the read position at the end; rewinding lets Receive start at the
                // version field.
                pkg.SetPos(0);
                Receive(pkg);
            }
        }

        private static void Receive(ZPackage pkg)
        {
            // Headless servers skip the whole look, since no one sees it there.
            if (Env.Headless) return;
            if (pkg.ReadInt() < 1) return;
            Vector3 from = pkg.ReadVector3();
            Vector3 dir = pkg.ReadVector3();
            float roll = pkg.ReadSingle();
            // Cast without a range check; Spawn clamps the index for colours, and unknown values
            // get the default particle settings.
            BladeWaves.Look look = (BladeWaves.Look)pkg.ReadInt();
            float half = pkg.ReadSingle();
            float halfHeight = pkg.ReadSingle();
            float speed = pkg.ReadSingle();
            float range = pkg.ReadSingle();
            GameCamera cam = GameCamera.instance;
            // Compared squared to avoid a square root: with fx.audible = 50, a wave launched 60 m
            // from the camera (3600 > 2500) is not drawn at all. With no camera every wave is
            // drawn.
            if (cam != null && (cam.transform.position - from).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible"))
                return;
            Spawn(from, dir, roll, look, half, halfHeight, speed, range);
        }

        // --- maths for the look ------------------------------------------

        private static Color Hex(string h)
        {
            Color c;
            ColorUtility.TryParseHtmlString(h, out c);
            return c;
        }

        /// <summary>
        /// Cheap pseudo-random value in [0, 1): the fractional part of a heavily scaled sine,
        /// always the same for the same i and s.
        /// </summary>
        private static float Hash(float i, float s)
        {
            float v = Mathf.Sin(i * 12.9898f + s * 78.233f) * 43758.5453f;
            return v - Mathf.Floor(v);
        }

        /// <summary>
        /// One-dimensional value noise: the hashes at the integers on either side of x, blended
        /// with a smoothstep weight so the result is continuous; x = 2.5 gives f = 0.5 and the
        /// average of Hash(2) and Hash(3).
        /// </summary>
        private static float Value(float x, float s)
        {
            float i = Mathf.Floor(x);
            float f = x - i;
            f = f * f * (3f - 2f * f);
            return Mathf.Lerp(Hash(i, s), Hash(i + 1f, s), f);
        }

        // banded along the blade (u) with noise across the height (v)
        private static float Streak(float u, float v, float seed)
        {
            // Five sine strands, each running a whole number of cycles across u, so the texture
            // has no seam where u wraps; wobble depends only on v and bends the bands as they
            // rise.
            const int strands = 5;
            float sum = 0f;
            float weight = 0f;
            int[] harmonics = { 1, 2, 3, 4, 6 };
            for (int k = 0; k < strands; k++)
            {
                // The weights 1, 0.74, 0.59, 0.49 and 0.42 favour the broad strands, and dividing
                // by their sum keeps the result in [0, 1].
                float w = 1f / (1f + k * 0.35f);
                float wobble = Value(v * 9f + k * 3.1f, seed + k) * 1.6f;
                // Hash(k, seed) gives each strand its own phase, and each texture passes its own
                // seed, so their patterns differ.
                sum += w * (0.5f + 0.5f * Mathf.Sin(2f * Mathf.PI * (harmonics[k] * u + Hash(k, seed) + wobble)));
                weight += w;
            }
            return sum / weight;
        }

        /// <summary>
        /// Smoothstep from a to b; with a greater than b it gives a falling edge, as the soft and
        /// glint textures use it. a must differ from b.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Bell curve: 1 at x = at, about 0.37 one width away and near 0 beyond three widths.
        /// </summary>
        private static float Gauss(float x, float at, float w)
        {
            float d = (x - at) / w;
            return Mathf.Exp(-d * d);
        }

        /// <summary>
        /// Paints a white texture whose alpha is alpha(u, v) taken at pixel centres and clamped to
        /// [0, 1]; only u can repeat, and v always clamps so the top and bottom rows do not bleed
        /// into each other.
        /// </summary>
        private static Texture2D Make(string name, int w, int h, bool repeatU, Func<float, float, float> alpha)
        {
            // Mipmaps are on, so distant waves sample smaller levels.
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = name;
            t.filterMode = FilterMode.Bilinear;
            t.wrapModeU = repeatU ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            t.wrapModeV = TextureWrapMode.Clamp;
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    float a = Mathf.Clamp01(alpha((x + 0.5f) / w, (y + 0.5f) / h));
                    px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            t.SetPixels32(px);
            // Builds the mip chain and drops the CPU copy, so the pixels cannot be read or changed
            // after this.
            t.Apply(true, true);
            // Kept across scene loads, as the materials are, because Materials never runs a second
            // time.
            UnityEngine.Object.DontDestroyOnLoad(t);
            return t;
        }

        private static void Materials()
        {
            // Runs once per session whatever the outcome; see looked.
            if (looked) return;
            looked = true;

            Shader add = GameShaders.Find("Legacy Shaders/Particles/Additive", "Particles/Additive",
                "Mobile/Particles/Additive", "Sprites/Default");
            Shader blend = GameShaders.Find("Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended",
                "Mobile/Particles/Alpha Blended", "Sprites/Default");
            // Without both shaders nothing is built and sail stays null, which makes every later
            // Spawn return null.
            if (add == null || blend == null)
            {
                LogOnce.Say("[BladeWaveLook]", "no working unlit shader: waves without a look", true);
                return;
            }

            // All painted, no image files.

            glowTex = Make("PT_BladeWaveGlow", 4, 32, false, (u, v) => Gauss(v, 0.7f, 0.32f));

            // The glow peaks at v = 0.7 and spreads wide; the body fades in over the lower 55% of
            // the height, thins slightly near the top and carries streaks between 55% and 100%
            // strength.
            bodyTex = Make("PT_BladeWaveBody", 128, 32, true, (u, v) =>
                Smooth(0f, 0.55f, v) * (1f - 0.4f * Smooth(0.9f, 1f, v)) *
                (0.55f + 0.45f * Streak(u, v, 1f)));

            // Energy keeps only the brightest streaks (Streak above 0.5, full by 0.85), so it
            // shows as separate filaments rather than a wash.
            energyTex = Make("PT_BladeWaveEnergy", 128, 32, true, (u, v) =>
                Smooth(0.5f, 0.85f, Streak(u, v, 2f)) * Smooth(0.05f, 0.6f, v) * (1f - Smooth(0.92f, 1f, v)));

            // The edge is a thin bright line at v = 0.9 with a wider, fainter halo at 0.82,
            // lightly streaked.
            edgeTex = Make("PT_BladeWaveEdge", 128, 32, true, (u, v) =>
                (Gauss(v, 0.9f, 0.045f) + 0.35f * Gauss(v, 0.82f, 0.12f)) * (0.75f + 0.25f * Streak(u, v, 3f)));

            // Round dot whose alpha falls with the square of the distance from the centre and
            // reaches zero at the rim; used by sparks, bursts and drops.
            dotTex = Make("PT_BladeWaveDot", 32, 32, false, (u, v) =>
            {
                float r = Mathf.Clamp01(1f - Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f);
                return r * r;
            });

            // Soft round puff, at most 0.8 alpha, for mist and ground haze.
            softTex = Make("PT_BladeWaveSoft", 32, 32, false, (u, v) =>
            {
                float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;
                return Smooth(1f, 0f, r) * 0.8f;
            });

            // Star glint: a small core plus thin horizontal and vertical rays that fade toward the
            // edges.
            glintTex = Make("PT_BladeWaveGlint", 32, 32, false, (u, v) =>
            {
                float du = Mathf.Abs(u - 0.5f) * 2f;
                float dv = Mathf.Abs(v - 0.5f) * 2f;
                float r = Mathf.Sqrt(du * du + dv * dv);
                return Mathf.Max(Smooth(0.35f, 0f, r),
                    Mathf.Max(Smooth(0.08f, 0f, du) * Smooth(1f, 0.1f, dv),
                              Smooth(0.08f, 0f, dv) * Smooth(1f, 0.1f, du)));
            });

            // Soft line across v, used by the trails and lightning lines.
            lineTex = Make("PT_BladeWaveLine", 4, 16, false, (u, v) => Gauss(v, 0.5f, 0.28f));

            // The grey 0.5 tint and _InvFade are only set where the shader has them; per-renderer
            // property blocks override the tint later.
            Material Mat(Shader sh, Texture2D tex, string name, int queue)
            {
                Material m = new Material(sh);
                m.name = name;
                m.mainTexture = tex;
                m.renderQueue = queue;
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                if (m.HasProperty("_InvFade")) m.SetFloat("_InvFade", 3f);
                UnityEngine.Object.DontDestroyOnLoad(m);
                return m;
            }

            glowMat = Mat(add, glowTex, "PT_BladeWaveGlow", 3004);
            bodyMat = Mat(blend, bodyTex, "PT_BladeWaveBody", 3006);
            energyMat = Mat(add, energyTex, "PT_BladeWaveEnergy", 3008);
            edgeMat = Mat(add, edgeTex, "PT_BladeWaveEdge", 3010);
            sparkMat = Mat(add, dotTex, "PT_BladeWaveSpark", 3011);
            glintMat = Mat(add, glintTex, "PT_BladeWaveGlint", 3012);
            softAddMat = Mat(add, softTex, "PT_BladeWaveSoftAdd", 3003);
            softBlendMat = Mat(blend, softTex, "PT_BladeWaveSoft", 3002);
            dropMat = Mat(blend, dotTex, "PT_BladeWaveDrop", 3005);
            lineMat = Mat(add, lineTex, "PT_BladeWaveLine", 3011);

            // Built after every material, so a non-null sail also means the materials exist.
            sail = Sail();
            LogOnce.Say("[BladeWaveLook]", "shaders: body " + blend.name + ", additive " + add.name, false);
            // One-off audit: logs which of the game's particle textures are
            // already loaded.
            try
            {
                // Collects at most 24 names; the loop still visits every texture but skips the
                // rest.
                List<string> found = new List<string>();
                foreach (Texture2D t in Resources.FindObjectsOfTypeAll<Texture2D>())
                {
                    if (t == null || found.Count >= 24) continue;
                    string n = t.name.ToLowerInvariant();
                    if (n.Contains("spark") || n.Contains("flare") || n.Contains("smoke") ||
                        n.Contains("glow") || n.Contains("noise") || n.Contains("trail"))
                    {
                        if (!found.Contains(t.name)) found.Add(t.name);
                    }
                }
                LogOnce.Say("[BladeWaveLook.vanilla]", "game particle textures in memory: " +
                    string.Join(", ", found), false);
            }
            catch (Exception e) { LogOnce.Say("[BladeWaveLook.vanilla]", e.Message, false); }
        }

        // a point on the circular arc of Arc degrees (chord 1) and the band's
        // top and bottom there, tallest in the middle
        private static void ArcPoint(float t, out float x, out float z, out float top, out float bottom)
        {
            // Worked numbers for Arc = 110: halfAngle is 55 degrees and chord holds 0.5 / sin 55 =
            // 0.61, so the ends sit at x = -0.5 and +0.5 (one unit apart) with z = -0.26, and the
            // middle at x = 0, z = 0 lies furthest along +z.
            const float halfAngle = Arc * Mathf.Deg2Rad / 2f;
            float chord = 0.5f / Mathf.Sin(halfAngle);
            float a = Mathf.Lerp(-halfAngle, halfAngle, t);
            x = chord * Mathf.Sin(a);
            z = chord * (Mathf.Cos(a) - 1f);
            // e is 0 at both ends and 1 in the middle: at t = 0.5, top = 0.28 and bottom = 0.06;
            // at the ends top and bottom both reach -0.22, so the band pinches to a point.
            float e = 1f - (2f * t - 1f) * (2f * t - 1f);
            top = 0.5f * Mathf.Sqrt(e) - 0.22f;
            bottom = top - 0.22f * e;
        }

        private static Mesh Sail()
        {
            // Two vertices per column over Seg + 1 columns: even indices on the bottom edge, odd
            // on the top, with u running along the blade and v from bottom (0) to top (1).
            Vector3[] v = new Vector3[(Seg + 1) * 2];
            Vector2[] uv = new Vector2[v.Length];
            Color[] col = new Color[v.Length];
            for (int i = 0; i <= Seg; i++)
            {
                float t = i / (float)Seg;
                float x, z, top, bot;
                ArcPoint(t, out x, out z, out top, out bot);
                v[i * 2] = new Vector3(x, bot, z);
                v[i * 2 + 1] = new Vector3(x, top, z);
                uv[i * 2] = new Vector2(t, 0f);
                uv[i * 2 + 1] = new Vector2(t, 1f);
                Color c = Color.white;
                // clear at both ends, full in the middle
                c.a = Mathf.Pow(Mathf.Sin(Mathf.PI * t), 0.7f);
                // The 0.7 power widens the opaque middle: at t = 0.25 alpha is 0.707^0.7 = 0.78
                // rather than 0.71.
                col[i * 2] = c;
                col[i * 2 + 1] = c;
            }
            // Each quad between columns i and i + 1 is two triangles sharing the diagonal from a +
            // 1 to a + 2.
            int[] tri = new int[Seg * 6];
            for (int i = 0; i < Seg; i++)
            {
                int a = i * 2, o = i * 6;
                tri[o] = a; tri[o + 1] = a + 1; tri[o + 2] = a + 2;
                tri[o + 3] = a + 1; tri[o + 4] = a + 3; tri[o + 5] = a + 2;
            }
            Mesh m = new Mesh { name = "PT_BladeWaveSail", vertices = v, uv = uv, colors = col, triangles = tri };
            // The mesh is shared by the five layers of every rig and by the spark and mist
            // emitters.
            m.RecalculateBounds();
            return m;
        }

        // --- the rig -----------------------------------------------------

        private static BladeWaveLook Rig()
        {
            // The curves are static, so they are built once, on the first rig.
            if (trailWidth == null)
            {
                trailWidth = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                shrink = AnimationCurve.Linear(0f, 1f, 1f, 0.15f);
                swell = new AnimationCurve(new Keyframe(0f, 0.3f), new Keyframe(0.4f, 1f), new Keyframe(1f, 1.4f));
                pop = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(0.85f, 1f), new Keyframe(1f, 1.6f));
            }

            // The root carries this component and every part is its child, so moving, rotating and
            // scaling the root moves the whole wave.
            GameObject go = new GameObject(Rpc);
            BladeWaveLook w = go.AddComponent<BladeWaveLook>();
            // The five stacked layers share the sail mesh; their draw order comes from the
            // material render queues, not from the hierarchy.
            w.glowT = w.Layer(go.transform, "glow", glowMat, out w.glowR);
            w.Layer(go.transform, "body", bodyMat, out w.bodyR);
            w.Layer(go.transform, "energy", energyMat, out w.energyR);
            w.Layer(go.transform, "energy2", energyMat, out w.energy2R);
            w.Layer(go.transform, "edge", edgeMat, out w.edgeR);

            // a trail off each tip
            foreach (int side in new[] { -1, 1 })
            {
                // Tips start at the root and are moved near the sail's ends in Spawn; emitting
                // stays off until Spawn turns it on, and autodestruct is off so pooled trails are
                // not destroyed.
                GameObject tip = new GameObject("tip");
                tip.transform.SetParent(go.transform, false);
                TrailRenderer tr = tip.AddComponent<TrailRenderer>();
                tr.time = 0.18f;
                tr.minVertexDistance = 0.05f;
                tr.material = lineMat;
                tr.autodestruct = false;
                tr.emitting = false;
                tr.widthCurve = trailWidth;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                w.trails.Add(tr);
            }

            // lightning: discharge branches over the surface
            for (int i = 0; i < 2; i++)
            {
                // Lines start disabled and hold local points, so they move and scale with the rig;
                // Spawn enables them only for the Lightning look.
                GameObject arc = new GameObject("arc");
                arc.transform.SetParent(go.transform, false);
                LineRenderer lr = arc.AddComponent<LineRenderer>();
                lr.useWorldSpace = false;
                lr.positionCount = ArcPoints;
                lr.sharedMaterial = lineMat;
                lr.widthMultiplier = 0.05f;
                lr.numCapVertices = 0;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.enabled = false;
                w.arcs[i] = lr;
            }

            // Ground is the only flat emitter; burst shares the spark material but gets its own
            // shape here and its motion in Spawn.
            w.sparks = w.Particles(go.transform, "sparks", sparkMat, false);
            w.mist = w.Particles(go.transform, "mist", softBlendMat, false);
            w.ground = w.Particles(go.transform, "ground", softBlendMat, true);
            w.burst = w.Particles(go.transform, "burst", sparkMat, false);
            {
                // The burst sprays from a thin box across the wave instead of the sail surface.
                ParticleSystem.ShapeModule bs = w.burst.shape;
                bs.shapeType = ParticleSystemShapeType.Box;
                bs.scale = new Vector3(1f, 1f, 0.1f);
                // Renderers gathered here take the daylight tint in Spawn.
                foreach (ParticleSystem p in new[] { w.sparks, w.mist, w.ground, w.burst })
                    w.lifted.Add(p.GetComponent<ParticleSystemRenderer>());
                foreach (TrailRenderer tr in w.trails) w.lifted.Add(tr);
                foreach (LineRenderer lr in w.arcs) w.lifted.Add(lr);
                Allocated++;
                return w;
            }
        }

        /// <summary>
        /// Adds one child that draws the shared sail mesh with the given material, without shadows
        /// or light probes; the renderer comes back through r.
        /// </summary>
        private Transform Layer(Transform parent, string name, Material mat, out MeshRenderer r)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = sail;
            r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            return go.transform;
        }

        private ParticleSystem Particles(Transform parent, string name, Material mat, bool flat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right after AddComponent, so a new system shows nothing until
            // Spawn calls Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            // World simulation leaves shed particles where they were emitted instead of dragging
            // them along with the moving wave.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.playOnAwake = false;
            // Looping with zero rates keeps the system running without emitting; Update sets
            // per-distance rates once the wave moves.
            m.loop = true;
            m.maxParticles = 300;
            // Shape scaling lets the rig's scale stretch the emitter to the sail's size without
            // scaling the particles themselves.
            m.scalingMode = ParticleSystemScalingMode.Shape;
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            em.rateOverDistance = 0f;

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            if (flat)
            {
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(0.8f, 0.02f, 0.05f);
            }
            else
            {
                // emitted from the same sail mesh the wave is drawn with
                sh.shapeType = ParticleSystemShapeType.Mesh;
                // Triangle mode emits from points across the triangle surfaces, so particles come
                // off anywhere on the band.
                sh.meshShapeType = ParticleSystemMeshShapeType.Triangle;
                sh.mesh = sail;
            }

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Flat puffs start at 0.3 alpha and fade out; the others fade in over the first 10% of
            // life, stay near full until 60% and then fade.
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                flat ? new[] { new GradientAlphaKey(0.3f, 0f), new GradientAlphaKey(0.18f, .5f), new GradientAlphaKey(0f, 1f) }
                    : new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, .1f), new GradientAlphaKey(.8f, .6f), new GradientAlphaKey(0f, 1f) });
            col.color = g;

            if (flat)
            {
                // slow puffs lying on the ground
                ParticleSystem.MainModule mm = ps.main;
                // Ground puffs sit still for 1 to 1.6 s; sparks and mist get these values from
                // Configure instead.
                mm.startLifetime = new ParticleSystem.MinMaxCurve(1.0f, 1.6f);
                mm.startSpeed = 0f;
                mm.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.5f);
            }

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            // Horizontal billboards lie flat on the ground; the others face the camera until
            // Configure changes the mode.
            r.renderMode = flat ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }

        /// <summary>
        /// Particle settings thrown from the wave, by look. PerMetre becomes the emission rate over
        /// distance: 22 per metre over a 10 m path gives about 220 sparks, within the 300 particle
        /// cap. Negative Gravity makes particles rise and positive makes them fall.
        /// </summary>
        private static Shed Sparks(int li, Element e)
        {
            // The cast back to Look uses the clamped index, so an out-of-range look gets the
            // particles of the entry it was clamped to.
            switch ((BladeWaves.Look)li)
            {
                case BladeWaves.Look.Fire:
                    return new Shed { Mat = sparkMat, Mode = ParticleSystemRenderMode.Billboard, PerMetre = 22f,
                        Life0 = 0.5f, Life1 = 0.9f, Size0 = 0.04f, Size1 = 0.09f, Speed0 = 0.3f, Speed1 = 1.2f,
                        Gravity = -0.35f, Noise = 1.2f, Size = shrink, A = e.Detail, B = Hex("#FFE080") };
                case BladeWaves.Look.Frost:
                    return new Shed { Mat = glintMat, Mode = ParticleSystemRenderMode.Billboard, PerMetre = 10f,
                        Life0 = 0.3f, Life1 = 0.6f, Size0 = 0.12f, Size1 = 0.22f, Speed0 = 0f, Speed1 = 0.3f,
                        Gravity = 0.05f, Noise = 0f, Size = pop, A = e.Detail, B = e.Energy };
                case BladeWaves.Look.Lightning:
                    return new Shed { Mat = sparkMat, Mode = ParticleSystemRenderMode.Stretch, PerMetre = 14f,
                        Life0 = 0.12f, Life1 = 0.25f, Size0 = 0.03f, Size1 = 0.06f, Speed0 = 2f, Speed1 = 5f,
                        Gravity = 0.3f, Noise = 0f, Stretch = 0.06f, Size = shrink, A = e.Detail, B = e.Energy };
                case BladeWaves.Look.Poison:
                    return new Shed { Mat = sparkMat, Mode = ParticleSystemRenderMode.Billboard, PerMetre = 14f,
                        Life0 = 0.5f, Life1 = 0.9f, Size0 = 0.06f, Size1 = 0.13f, Speed0 = 0.1f, Speed1 = 0.5f,
                        Gravity = -0.12f, Noise = 0.4f, Size = pop, A = e.Detail, B = e.Energy };
                case BladeWaves.Look.Spirit:
                    return new Shed { Mat = sparkMat, Mode = ParticleSystemRenderMode.Billboard, PerMetre = 10f,
                        Life0 = 0.6f, Life1 = 1.0f, Size0 = 0.05f, Size1 = 0.1f, Speed0 = 0.1f, Speed1 = 0.5f,
                        Gravity = -0.2f, Noise = 0.8f, Size = shrink, A = e.Detail, B = e.Detail2 };
                case BladeWaves.Look.Blood:
                    return new Shed { Mat = dropMat, Mode = ParticleSystemRenderMode.Stretch, PerMetre = 18f,
                        Life0 = 0.4f, Life1 = 0.7f, Size0 = 0.04f, Size1 = 0.08f, Speed0 = 0.5f, Speed1 = 1.5f,
                        Gravity = 1.6f, Noise = 0f, Stretch = 0.05f, Size = shrink, A = e.Detail, B = Hex("#8A0A10") };
                // Every look without its own case gets brief glints.
                default:
                    return new Shed { Mat = glintMat, Mode = ParticleSystemRenderMode.Billboard, PerMetre = 8f,
                        Life0 = 0.15f, Life1 = 0.3f, Size0 = 0.1f, Size1 = 0.2f, Speed0 = 0f, Speed1 = 0.4f,
                        Gravity = 0.2f, Noise = 0f, Size = pop, A = e.Detail, B = e.Detail2 };
            }
        }

        // what blooms OFF the ripple rather than thrown from it
        private static Shed Mist(int li, Element e)
        {
            // Lightning and unlisted looks return an empty Shed, whose null Mat tells Spawn and
            // Update to leave the mist system unconfigured and silent.
            switch ((BladeWaves.Look)li)
            {
                case BladeWaves.Look.Fire:
                    // Colours get fixed low alphas, so mist stays faint whatever alpha the
                    // element's colour has.
                    return new Shed { Mat = softAddMat, Mode = ParticleSystemRenderMode.Billboard, PerMetre = 5f,
                        Life0 = 0.25f, Life1 = 0.45f, Size0 = 0.3f, Size1 = 0.5f, Speed0 = 0.2f, Speed1 = 0.6f,
                        Gravity = -0.3f, Noise = 0.5f, Size = swell,
                        A = WithA(e.Body, 0.35f), B = WithA(e.Energy, 0.25f) };
                case BladeWaves.Look.Frost:
                    return new Shed { Mat = softBlendMat, Mode = ParticleSystemRenderMode.Billboard, PerMetre = 5f,
                        Life0 = 0.6f, Life1 = 1.0f, Size0 = 0.25f, Size1 = 0.45f, Speed0 = 0.1f, Speed1 = 0.3f,
                        Gravity = 0.04f, Noise = 0.3f, Size = swell,
                        A = WithA(e.Body, 0.16f), B = WithA(e.Detail2, 0.12f) };
                case BladeWaves.Look.Lightning:
                    return default(Shed);
                case BladeWaves.Look.Poison:
                    return new Shed { Mat = softBlendMat, Mode = ParticleSystemRenderMode.Billboard, PerMetre = 5f,
                        Life0 = 0.6f, Life1 = 1.0f, Size0 = 0.35f, Size1 = 0.6f, Speed0 = 0.1f, Speed1 = 0.3f,
                        Gravity = -0.03f, Noise = 0.3f, Size = swell,
                        A = WithA(e.Detail2, 0.30f), B = WithA(e.Body, 0.2f) };
                case BladeWaves.Look.Spirit:
                    return new Shed { Mat = softAddMat, Mode = ParticleSystemRenderMode.Stretch, PerMetre = 7f,
                        Life0 = 0.5f, Life1 = 0.9f, Size0 = 0.08f, Size1 = 0.14f, Speed0 = 0.3f, Speed1 = 0.7f,
                        Gravity = -0.3f, Noise = 0.5f, Stretch = 0.12f, Size = shrink,
                        A = WithA(e.Detail, 0.5f), B = WithA(e.Detail2, 0.35f) };
                case BladeWaves.Look.Blood:
                    return new Shed { Mat = sparkMat, Mode = ParticleSystemRenderMode.Stretch, PerMetre = 10f,
                        Life0 = 0.15f, Life1 = 0.3f, Size0 = 0.04f, Size1 = 0.07f, Speed0 = 1.5f, Speed1 = 3.5f,
                        Gravity = 0.4f, Noise = 0f, Stretch = 0.15f, Size = shrink,
                        A = e.Detail2, B = e.Energy };
                default: return default(Shed);
            }
        }

        /// <summary>
        /// Settings for one emitter: each 0/1 pair is the low and high end of a random range,
        /// Stretch is the velocity scale for stretched particles, and Size is a size-over-lifetime
        /// curve or null.
        /// </summary>
        private struct Shed
        {
            public Material Mat;
            public ParticleSystemRenderMode Mode;
            public float PerMetre;
            public float Life0, Life1, Size0, Size1, Speed0, Speed1, Gravity, Noise, Stretch;
            public AnimationCurve Size;
            public Color A, B;
        }

        /// <summary>
        /// Copy of c with its alpha replaced; Color is a struct, so the caller's value is
        /// unchanged.
        /// </summary>
        private static Color WithA(Color c, float a)
        {
            c.a = a;
            return c;
        }

        /// <summary>
        /// Applies a Shed to a pooled system, switching modules on or off each time so nothing from
        /// the previous look carries over.
        /// </summary>
        private static void Configure(ParticleSystem ps, Shed s)
        {
            ParticleSystem.MainModule m = ps.main;
            // The longest lifetime is kept at least as long as the shortest.
            m.startLifetime = new ParticleSystem.MinMaxCurve(s.Life0, Mathf.Max(s.Life0, s.Life1));
            m.startSize = new ParticleSystem.MinMaxCurve(s.Size0, s.Size1);
            m.startSpeed = new ParticleSystem.MinMaxCurve(s.Speed0, s.Speed1);
            m.gravityModifier = new ParticleSystem.MinMaxCurve(s.Gravity);
            m.startColor = new ParticleSystem.MinMaxGradient(s.A, s.B);

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            // A null curve switches size over lifetime off.
            sol.enabled = s.Size != null;
            if (s.Size != null) sol.size = new ParticleSystem.MinMaxCurve(1f, s.Size);

            ParticleSystem.NoiseModule n = ps.noise;
            n.enabled = s.Noise > 0f;
            if (s.Noise > 0f)
            {
                n.strength = new ParticleSystem.MinMaxCurve(s.Noise);
                n.frequency = 1.5f;
                n.scrollSpeed = new ParticleSystem.MinMaxCurve(0.5f);
            }

            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            // A null material keeps the one the renderer already has.
            if (s.Mat != null) r.sharedMaterial = s.Mat;
            r.renderMode = s.Mode;
            // Stretch values are only written for stretched particles, since the billboard modes
            // do not use them.
            if (s.Mode == ParticleSystemRenderMode.Stretch)
            {
                r.velocityScale = s.Stretch;
                r.lengthScale = 1.5f;
            }
        }

        /// <summary>
        /// Starts one wave. Returns null when no shaders were found; otherwise the wave is listed
        /// in Alive and driven by its own Update from then on.
        /// </summary>
        internal static BladeWaveLook Spawn(Vector3 from, Vector3 dir, float roll, BladeWaves.Look look,
            float half, float halfHeight, float speed, float range)
        {
            Materials();
            if (sail == null) return null;
            // Reuses a pooled rig when there is one; only an empty pool builds a new one.
            BladeWaveLook w = pool.Count > 0 ? pool.Pop() : Rig();
            if (w == null) return null;
            w.gameObject.SetActive(true);
            // Out-of-range looks are clamped, so the colour lookup cannot run past the table.
            int li = Mathf.Clamp((int)look, 0, elements.Length - 1);
            Element e = elements[li];

            w.from = from;
            // A zero direction falls back to world forward, since LookRotation needs a non-zero
            // vector.
            w.dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            // A speed of at least 1 keeps the wave moving, and a range of at least 0.5 keeps the
            // fade window of range * 0.3 above zero.
            w.speed = Mathf.Max(1f, speed);
            w.range = Mathf.Max(0.5f, range);
            w.y = from.y;
            w.look = look;
            w.born = Time.time;
            w.travelled = 0f;
            w.ending = false;
            w.hidden = false;
            w.li = li;
            w.seed = UnityEngine.Random.value * 100f;
            w.nextArc = 0f;
            w.transform.position = from;
            // Faces along dir, then rolls about that axis, so a slanted swing tilts the band.
            w.transform.rotation = Quaternion.LookRotation(w.dir) * Quaternion.AngleAxis(roll, Vector3.forward);
            // The sail's ends are one unit apart, so scaling x and z by 2 * half spans half to
            // either side; for height, halfHeight 0.6 gives 1.5, and anything under 0.36 is held
            // at 0.9.
            float scaleXZ = half * 2f;
            w.baseScale = new Vector3(scaleXZ, Mathf.Max(0.9f, 1.5f * halfHeight / 0.6f), scaleXZ);
            // The glow layer is 10% wider and 30% taller than the others, a halo around the band.
            w.glowT.localScale = new Vector3(1.1f, 1.3f, 1.1f);

            for (int i = 0; i < w.trails.Count; i++)
            {
                TrailRenderer tr = w.trails[i];
                float tx, tz, ttop, tbot;
                // Tip 0 sits at 4% of the arc and tip 1 at 96%, on the top edge just inside the
                // pinched ends.
                ArcPoint(i == 0 ? 0.04f : 0.96f, out tx, out tz, out ttop, out tbot);
                tr.transform.localPosition = new Vector3(tx, ttop, tz);
                // Clears any trail left from the rig's previous wave, so no streak is drawn from
                // its old position.
                tr.Clear();
                // Width follows the height scale: 0.07 at height 1.5, down to 0.042 at the 0.9
                // floor.
                tr.widthMultiplier = 0.07f * Mathf.Max(0.6f, w.baseScale.y / 1.5f);
                tr.startColor = WithA(e.Energy, 0.8f);
                tr.endColor = WithA(e.Body, 0f);
            }

            // Each part shows only when its Only bit is set; with the default -1 everything is on.
            bool onGlow = (Only & 1) != 0;
            bool onDetail = (Only & 2) != 0;
            bool onArcs = (Only & 4) != 0;
            bool onHost = (Only & 8) != 0;
            bool onBurst = (Only & 16) != 0;
            w.glowR.enabled = w.bodyR.enabled = w.energyR.enabled = w.energy2R.enabled = w.edgeR.enabled = onGlow;
            foreach (TrailRenderer tr in w.trails) tr.emitting = onDetail;
            // Lightning lines are only shown for the Lightning look.
            bool bolts = look == BladeWaves.Look.Lightning;
            foreach (LineRenderer lr in w.arcs)
            {
                lr.enabled = onArcs && bolts;
                lr.startColor = WithA(e.Edge, 0.95f);
                lr.endColor = WithA(e.Energy, 0.6f);
            }
            w.sparkShed = Sparks(li, e);
            w.mistShed = Mist(li, e);
            Configure(w.sparks, w.sparkShed);
            // Clearing after Configure removes particles left from the previous wave.
            w.sparks.Clear(true);
            // Mist is only configured when the look has one; otherwise it keeps a zero emission
            // rate.
            if (w.mistShed.Mat != null) Configure(w.mist, w.mistShed);
            w.mist.Clear(true);
            // Divided by the height scale because the child sits inside the scaled rig, so at full
            // scale the puffs sit 1.1 * halfHeight / 0.6 below the centre, 1.1 for halfHeight 0.6.
            w.ground.transform.localPosition = new Vector3(0f, -1.1f * halfHeight / 0.6f / w.baseScale.y, 0f);
            {
                ParticleSystem.MainModule gm = w.ground.main;
                gm.startColor = new ParticleSystem.MinMaxGradient(WithA(e.Body, 0.5f), WithA(e.Energy, 0.35f));
                w.ground.Clear(true);
                // Arming is reset, so emission waits again for the first movement; bit 4 gates
                // spark and mist shedding and bit 8 the ground puffs.
                w.armed = false;
                w.detailOn = onArcs;
                w.groundOn = onHost;
                foreach (ParticleSystem p in new[] { w.sparks, w.mist, w.ground })
                {
                    // nothing is shed until the wave has moved (see Update)
                    ParticleSystem.EmissionModule pm = p.emission;
                    pm.rateOverDistance = 0f;
                    // Play(false) starts only this system, not its children.
                    p.Play(false);
                }

                w.burst.Clear(true);
                ParticleSystem.MainModule bm = w.burst.main;
                // The burst is rewritten on every spawn because End raises its start speed.
                bm.startColor = new ParticleSystem.MinMaxGradient(e.Edge, e.Energy);
                bm.gravityModifier = new ParticleSystem.MinMaxCurve(look == BladeWaves.Look.Blood ? 1.2f : 0.2f);
                bm.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4f);
                bm.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
                bm.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
                ParticleSystem.SizeOverLifetimeModule bol = w.burst.sizeOverLifetime;
                bol.enabled = true;
                bol.size = new ParticleSystem.MinMaxCurve(1f, shrink);
                ParticleSystemRenderer br = w.burst.GetComponent<ParticleSystemRenderer>();
                br.renderMode = ParticleSystemRenderMode.Stretch;
                br.velocityScale = 0.05f;
                br.lengthScale = 1.5f;
                // 22 particles spray from the wave's start when bit 16 is set.
                if (onBurst) w.burst.Emit(22);

                // Trails, lines and particle renderers take one brightness reading for the wave's
                // whole life.
                float light = Boost();
                foreach (Renderer r in w.lifted)
                {
                    if (block == null) block = new MaterialPropertyBlock();
                    block.Clear();
                    block.SetColor("_TintColor", new Color(0.5f * light, 0.5f * light, 0.5f * light, 0.5f));
                    r.SetPropertyBlock(block);
                }
                // Sets the starting scale (70% width, 75% height) before the first Update runs.
                w.Shape(0f, 1f);
            }

            Flown++;
            Last = w;
            Alive.Add(w);
            return w;
        }

        /// <summary>
        /// Distance covered so far along dir.
        /// </summary>
        internal float Travelled { get { return travelled; } }
        /// <summary>
        /// True only while the body layer is enabled and Unity reports it visible to some camera.
        /// </summary>
        internal bool Visible { get { return bodyR != null && bodyR.enabled && bodyR.isVisible; } }

        /// <summary>
        /// Each frame runs either the closing fade after End, or one step along the path followed
        /// by reshaping and repainting.
        /// </summary>
        private void Update()
        {
            float now = Time.time;
            if (ending)
            {
                // k runs from 0 to 1 over the 0.2 s after End.
                float k = (now - endAt) / 0.2f;
                if (!hidden)
                {
                    if (k >= 1f)
                    {
                        hidden = true;
                        SailOff();
                    }
                    else
                    {
                        // At k = 0.5 the band is 20% wider and 70% as tall, painted at half of
                        // endFade.
                        float s = 1f + 0.4f * k;
                        transform.localScale = new Vector3(baseScale.x * s, baseScale.y * (1f - 0.6f * k), baseScale.z * s);
                        Paint(now, endFade * (1f - k));
                    }
                }
                // Recycled at the latest 2.2 s after End, or sooner once the sail is hidden, 0.5 s
                // have passed and no particle system still has live particles.
                if (now - endAt > 2.2f ||
                    (hidden && now - endAt > 0.5f && !sparks.IsAlive(false) && !mist.IsAlive(false) && !ground.IsAlive(false) && !burst.IsAlive(false)))
                    Recycle();
                return;
            }

            // Reach comes from the age, not from summing frames, so a long frame takes one larger
            // step: speed 20 at age 0.25 s gives a reach of 5, capped at range.
            float reach = Mathf.Min(range, (now - born) * speed);
            float step = reach - travelled;
            bool struck = false;
            if (step > 0f)
            {
                // The step starts from the last position and height, not from a new ground probe.
                Vector3 fromHere = from + dir * travelled;
                fromHere.y = y;
                // Follow gets the target point, the current height and the step length; its result
                // becomes the height at the end of the step.
                float nextY = BladeWaves.Follow(from + dir * reach, y, step);
                Vector3 to = from + dir * reach;
                to.y = nextY;
                Vector3 move = to - fromHere;
                float length = move.magnitude;
                // The check runs along the actual sloped move; the 0.001 floor avoids dividing by
                // zero when the move has no length.
                float blocked = BladeWaves.Blocked(fromHere, move / Mathf.Max(0.001f, length), length);
                // A non-negative result is the distance at which the move is stopped; the end
                // point is cut back there and the wave ends this frame.
                if (blocked >= 0f)
                {
                    to = fromHere + move * (blocked / Mathf.Max(0.001f, length));
                    struck = true;
                }
                // travelled takes the full reach even when blocked, but struck ends the wave, so
                // it is never stepped again.
                travelled = reach;
                y = to.y;
                transform.position = to;
                if (!armed)
                {
                    // nothing shed the instant a wave appears
                    armed = true;
                    ParticleSystem.EmissionModule se = sparks.emission;
                    // Rates are per metre moved: with bit 4 off, sparks and mist stay silent, and
                    // ground puffs shed 8 per metre only with bit 8.
                    se.rateOverDistance = detailOn ? sparkShed.PerMetre : 0f;
                    ParticleSystem.EmissionModule me = mist.emission;
                    me.rateOverDistance = detailOn && mistShed.Mat != null ? mistShed.PerMetre : 0f;
                    ParticleSystem.EmissionModule ge = ground.emission;
                    ge.rateOverDistance = groundOn ? 8f : 0f;
                }
            }

            // Fades over the last 30% of the range: with range 10, fade is 1 up to 7 m, 0.5 at 8.5
            // m and 0 at 10 m.
            float fade = Smooth(0f, 1f, (range - travelled) / (range * 0.3f));
            Shape(now - born, fade);
            Paint(now, fade);

            // Lines get a new random shape every 0.07 s, about 14 times a second, rather than
            // every frame.
            if (lightningArcs && now >= nextArc)
            {
                nextArc = now + 0.07f;
                Arcs();
            }

            // Ends on a hit or on reaching range; the 0.001 slack absorbs rounding in reach.
            if (struck || travelled >= range - 0.001f) End(struck, fade);
        }

        /// <summary>
        /// Enabled lines mean the Lightning look with bit 4 set, as decided in Spawn.
        /// </summary>
        private bool lightningArcs { get { return arcs[0] != null && arcs[0].enabled; } }

        /// <summary>
        /// Worked numbers: age 0.04 gives pop 0.89, age 0.14 gives 1.04, and from 0.2 it stays 1.
        /// As fade reaches 0 at the end of the range, the band widens by 12% and drops to 40% of
        /// its height.
        /// </summary>
        private void Shape(float age, float fade)
        {
            // a quick spring at birth (0.7 -> 1.08 -> settle), then held
            float pop = age < 0.08f ? Mathf.Lerp(0.7f, 1.08f, age / 0.08f)
                : Mathf.Lerp(1.08f, 1f, Mathf.Clamp01((age - 0.08f) / 0.12f));
            // and it grows to full height over the first 0.1 s
            float lift = Mathf.Lerp(0.75f, 1f, Mathf.Clamp01(age / 0.1f));
            pop *= Mathf.Lerp(1.12f, 1f, fade);
            lift *= Mathf.Lerp(0.4f, 1f, fade);
            transform.localScale = new Vector3(baseScale.x * pop, baseScale.y * lift, baseScale.z * pop);
        }

        /// <summary>
        /// Recolours the five sail layers with alpha a, the current daylight gain, the look's
        /// flicker and scrolling texture offsets.
        /// </summary>
        private void Paint(float now, float a)
        {
            Element e = elements[li];
            float age = now - born;
            float brightness = Boost();
            // Perlin noise in [0, 1] lowers brightness by up to Flicker, so at most 6% when
            // Flicker is 0.06.
            float flicker = 1f - e.Flicker * Mathf.PerlinNoise(now * 14f, seed);
            // Lightning adds sudden 40% dips whenever a faster noise passes 0.7.
            if (look == BladeWaves.Look.Lightning && Mathf.PerlinNoise(now * 30f, seed + 7f) > 0.7f)
                flicker *= 0.6f;
            // the body layers scroll along the wave so the surface churns
            // instead of sitting static
            float swirl = 0.85f + 0.15f * Mathf.Sin(now * 22f + seed);
            // The glow and edge take the full daylight gain and the other layers only part of it:
            // at gain 3 the body gets 2.2 and the first energy layer 2. The body does not flicker,
            // and the edge pulses with swirl between 0.7 and 1.
            Set(glowR, e.Body * brightness, 0.35f * a * flicker, 1f, 0f);
            Set(bodyR, e.Body * Mathf.Lerp(1f, brightness, 0.6f), e.BodyAlpha * a, 1f, -age * 0.35f * e.Flow);
            Set(energyR, e.Energy * Mathf.Lerp(1f, brightness, 0.5f), 0.85f * a * flicker, 1f, -age * 1.1f * e.Flow);
            // The second energy layer tiles 1.7 times, scrolls the other way and starts 0.37
            // along, so the two energy layers never line up.
            Set(energy2R, Color.Lerp(e.Energy, e.Body, 0.4f) * Mathf.Lerp(1f, brightness, 0.6f), 0.6f * a * flicker, 1.7f, age * 0.8f * e.Flow + 0.37f);
            Set(edgeR, e.Edge * brightness, 0.95f * a * swirl, 1f, -age * 2f * e.Flow);
            if (lightningArcs)
            {
                // Only the alpha of the shared start colour follows a; the end colours stay as
                // Spawn set them.
                Color ec = arcs[0].startColor;
                ec.a = 0.95f * a;
                arcs[0].startColor = ec;
                arcs[1].startColor = ec;
            }
        }

        /// <summary>
        /// Writes colour, alpha, tiling and scroll for one renderer through the shared block; the
        /// colour's own alpha is replaced by alpha.
        /// </summary>
        private void Set(Renderer r, Color c, float alpha, float tile, float offset)
        {
            if (block == null) block = new MaterialPropertyBlock();
            block.Clear();
            Color c2 = c;
            c2.a = alpha;
            // _TintColor picks up the same brightness: these layers are
            // additive, so scaling the colour is scaling what they add
            block.SetColor("_Color", c2);
            block.SetColor("_TintColor", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, 0.5f * alpha));
            // Tile scales u and offset shifts it; v keeps scale 1 and offset 0, and the repeating
            // u wrap lets the offset grow without limit.
            block.SetVector("_MainTex_ST", new Vector4(tile, 1f, offset, 0f));
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Redraws both lightning lines as random jagged runs along the upper part of the band.
        /// </summary>
        private void Arcs()
        {
            for (int i = 0; i < arcs.Length; i++)
            {
                // Each line starts between 5% and 50% along the arc and spans a further 30% to
                // 45%, stopping no later than 97%; t0 0.5 with a span of 0.45 would end at 0.95.
                float t0 = UnityEngine.Random.Range(0.05f, 0.5f);
                float t1 = t0 + UnityEngine.Random.Range(0.3f, 0.45f);
                for (int j = 0; j < ArcPoints; j++)
                {
                    float x, z, top, bot;
                    ArcPoint(Mathf.Lerp(t0, Mathf.Min(0.97f, t1), j / (float)(ArcPoints - 1)), out x, out z, out top, out bot);
                    // The end points stay on the band and only the inner points jitter, so each
                    // bolt stays anchored while its middle zigzags.
                    float jit = (j > 0 && j < ArcPoints - 1) ? 1f : 0f;
                    // Before jitter, the height is 85% of the way from the bottom edge to the top
                    // edge at that point.
                    arcPts[j] = new Vector3(x + jit * UnityEngine.Random.Range(-0.015f, 0.015f),
                        Mathf.Lerp(bot, top, 0.85f) + jit * UnityEngine.Random.Range(-0.07f, 0.07f),
                        z + jit * UnityEngine.Random.Range(-0.02f, 0.02f));
                }
                arcs[i].SetPositions(arcPts);
                arcs[i].widthMultiplier = UnityEngine.Random.Range(0.03f, 0.06f);
            }
        }

        /// <summary>
        /// One buffer shared by every rig; Arcs fills it and hands it to a line within the same
        /// call.
        /// </summary>
        private static readonly Vector3[] arcPts = new Vector3[ArcPoints];

        /// <summary>
        /// Hides the band, stops new trail points and hides the lines; particles already shed keep
        /// playing out.
        /// </summary>
        private void SailOff()
        {
            glowR.enabled = bodyR.enabled = energyR.enabled = energy2R.enabled = edgeR.enabled = false;
            foreach (TrailRenderer tr in trails) tr.emitting = false;
            foreach (LineRenderer lr in arcs) lr.enabled = false;
        }

        /// <summary>
        /// Stops new emission and starts the closing fade; a blocked wave with bit 16 set also
        /// sprays 36 faster particles where it stopped.
        /// </summary>
        private void End(bool struck, float fade)
        {
            ending = true;
            endAt = Time.time;
            endFade = fade;
            Alive.Remove(this);
            // StopEmitting lets live particles finish their lifetime.
            sparks.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            mist.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            ground.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            if (struck && (Only & 16) != 0)
            {
                ParticleSystem.MainModule m = burst.main;
                // This speed stays on the burst until the next Spawn writes the normal range back.
                m.startSpeed = new ParticleSystem.MinMaxCurve(2f, 5f);
                burst.Emit(36);
            }
        }

        /// <summary>
        /// Resets the rig and returns it to the pool; the sail renderers are switched back on here,
        /// and Spawn sets them again from Only.
        /// </summary>
        private void Recycle()
        {
            Alive.Remove(this);
            glowR.enabled = bodyR.enabled = energyR.enabled = energy2R.enabled = edgeR.enabled = true;
            foreach (TrailRenderer tr in trails)
            {
                tr.emitting = false;
                tr.Clear();
            }
            foreach (LineRenderer lr in arcs) lr.enabled = false;
            sparks.Clear(true);
            mist.Clear(true);
            ground.Clear(true);
            burst.Clear(true);
            // An inactive rig runs no Update until Spawn activates it again.
            gameObject.SetActive(false);
            pool.Push(this);
        }

        /// <summary>
        /// Drops the wave from Alive when its object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            Alive.Remove(this);
        }

        /// <summary>
        /// Registers the handler whenever a player spawns; repeated calls on the same network
        /// instance do nothing.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class HookSpawn
        {
            private static void Postfix()
            {
                BladeWaveLook.Register();
            }
        }

        /// <summary>
        /// Forgets the registration when ZNet wakes, so the next Register call registers again.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class HookNet
        {
            private static void Postfix()
            {
                BladeWaveLook.registered = null;
            }
        }

        /// <summary>
        /// Builds a few rigs up front so the first wave you see costs what
        /// the next one does.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Prewarm
        {
            /// <summary>
            /// Only for the local player and not on headless servers; fills the pool to six
            /// inactive rigs so later spawns need not build any.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Env.Headless) return;
                try
                {
                    BladeWaveLook.Materials();
                    // No shaders means no rigs are built.
                    if (BladeWaveLook.sail == null) return;
                    while (BladeWaveLook.pool.Count < 6)
                    {
                        BladeWaveLook s = BladeWaveLook.Rig();
                        s.gameObject.SetActive(false);
                        BladeWaveLook.pool.Push(s);
                    }
                }
                catch (Exception e) { LogOnce.Say("[BladeWaveLook]", "prewarm: " + e.Message, true); }
            }
        }

        /// <summary>
        /// Forgets every pooled and live rig when the scene's network objects are destroyed, so no
        /// later Spawn reuses a rig from the old scene.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneEnd
        {
            private static void Postfix()
            {
                BladeWaveLook.pool.Clear();
                BladeWaveLook.Alive.Clear();
                BladeWaveLook.Last = null;
            }
        }
    }
}
