/*
 * Draws an item's first influence on its inventory slot: a tinted background image with two
 * animated layers over it. Sync adds an InfluenceSlotFx to the element once the item has an
 * influence. That component builds a background Image and two InfluenceLayer graphics under the
 * host. InfluenceFog keeps one shared Slot per influence Id, holding two lists of vertices in 0..1
 * space and a texture for each. Touch redraws a Slot at most about thirty times a second and bumps
 * its Version, and each InfluenceSlotFx then marks its layers dirty so OnPopulateMesh scales the
 * shared quads into its own rect.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The influence an item carries, shown on its inventory slot: a background image tinted by the influence,
    // a drifting fog veil and wandering spark motes drawn over it (or, for the runic style, a breathing glow
    // with rising runes).
    internal sealed class InfluenceSlotFx : MonoBehaviour
    {
        /// <summary>
        /// Container made by Build; every part is parented under it, so one SetActive shows or
        /// hides them all.
        /// </summary>
        private RectTransform root;
        private Image back;
        private InfluenceLayer fog;
        private InfluenceLayer top;
        /// <summary>
        /// The def currently drawn, compared by reference in Set; it stays null until an influence
        /// first shows.
        /// </summary>
        private Influences.Def shown;
        /// <summary>
        /// Sync sets this on every call, but only Build reads it, so the parts stay under whichever
        /// host was current the first time.
        /// </summary>
        private Transform host;

        // Background sprites, cached by key.
        private static readonly Dictionary<string, Sprite> backs = new Dictionary<string, Sprite>();

        // Attached only once an entry wears an influence; from then on it follows that entry.
        public static void Sync(InventoryElement element, ItemDrop.ItemData item)
        {
            if (element == null) return;

            // Only the first influence is shown; any further defs on the item are ignored.
            List<Influences.Def> defs = Influences.Of(item);
            Influences.Def def = defs.Count > 0 ? defs[0] : null;
            InfluenceSlotFx fx = element.GetComponent<InfluenceSlotFx>();
            // With no component and no influence, nothing is added, so plain items never carry
            // this component.
            if (fx == null && def == null) return;
            if (fx == null) fx = element.gameObject.AddComponent<InfluenceSlotFx>();
            // The button's target graphic when there is one, otherwise the element itself.
            fx.host = element.m_button != null && element.m_button.targetGraphic != null
                ? element.m_button.targetGraphic.transform
                : element.transform;
            fx.Set(def);
        }

        private void Set(Influences.Def def)
        {
            // The parts are built the first time an influence actually shows; without one they are hidden
            // rather than destroyed.
            if (def != null && root == null) Build();
            if (root != null) root.gameObject.SetActive(def != null);
            // A repeated Sync with the same def stops here, so nothing is rebuilt and no mesh is
            // dirtied.
            if (def == null || def == shown) return;

            shown = def;
            // With no background key, or a sprite that failed to load, the image is disabled
            // instead of drawing a blank sprite.
            back.sprite = def.Background != null ? Back(def.Background) : null;
            back.enabled = back.sprite != null;
            // Ensure must run before the layers rebuild, so that Verts and TexOf find this def's
            // Slot.
            InfluenceFog.Ensure(def);
            fog.Def = def;
            // These indices pick Slot.Verts[0] and Verts[1]: 0 is the veil, 1 is the motes or
            // runes.
            fog.Layer = 0;
            top.Def = def;
            top.Layer = 1;
            // The material is dirtied because mainTexture comes from TexOf and can change with the
            // def.
            fog.SetMaterialDirty();
            top.SetMaterialDirty();
            fog.SetVerticesDirty();
            top.SetVerticesDirty();
        }

        private static Sprite Back(string key)
        {
            if (backs.TryGetValue(key, out Sprite sprite)) return sprite;
            backs[key] = sprite = UiKit.LoadSprite("PassiveTree.influence." + key + ".png", 100f);
            return sprite;
        }

        private void Build()
        {
            GameObject go = new GameObject("InfluenceFx", typeof(RectTransform));
            go.transform.SetParent(host != null ? host : transform, false);
            // Sibling index 0 makes the effect draw before, and so under, the host's other
            // children.
            go.transform.SetSiblingIndex(0);
            root = go.GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;

            back = Part<Image>("Back");
            back.preserveAspect = false;
            back.color = new Color(1f, 1f, 1f, 0.7f);
            fog = Part<InfluenceLayer>("Fog");
            // Parts draw in creation order, so the background is lowest, then the fog, with the
            // sparks on top.
            top = Part<InfluenceLayer>("Sparks");
        }

        private T Part<T>(string name) where T : Graphic
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(root, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            T g = go.AddComponent<T>();
            // Raycasts are off so clicks pass through to the slot's button.
            g.raycastTarget = false;
            return g;
        }

        /// <summary>
        /// The last Slot Version whose geometry this component has pushed to its layers. Starting
        /// at -1 means the first LateUpdate always dirties them, because Version is 0 or higher.
        /// </summary>
        private int seen = -1;

        private void LateUpdate()
        {
            if (shown == null || root == null || !root.gameObject.activeInHierarchy) return;
            // Several slots may show the same influence; Touch's frame check lets only the first
            // caller each frame redraw.
            InfluenceFog.Touch(shown);
            int version = InfluenceFog.Version(shown);
            // Each component compares the shared Version on its own, so every slot showing the
            // influence picks up one redraw.
            if (version != seen)
            {
                seen = version;
                fog.SetVerticesDirty();
                top.SetVerticesDirty();
            }
        }
    }

    // The geometry of each influence, built once per influence and shared by every slot that shows it.
    // Vertices are in 0..1 slot space; InfluenceLayer scales them into its own rect.
    internal static class InfluenceFog
    {
        private static Material mat;
        private static Texture fogTex;
        private static Texture dotTex;
        private const int Size = 128;

        /// <summary>
        /// Grid cells per side of the veil: 10×10 quads of four vertices, so 400 vertices per pass
        /// and 800 for both passes.
        /// </summary>
        private const int GenN = 10;
        /// <summary>
        /// Each mote is drawn as five dots: the head at k = 0 and four trailing behind it.
        /// </summary>
        private const int trailLen = 5;
        private const float RunicPeriod = 8f;
        private const int RunicLevel = 12;
        /// <summary>
        /// The fraction of slot height a rune climbs over one full phase.
        /// </summary>
        private const float RunicRise = 0.05859375f;
        private const int RunicGlyphsPerRow = 4;
        private const float RunicBackWhiteStart = 0.36f;
        private const float RunicBackWhiteEnd = 0.5f;

        /// <summary>
        /// Emitter state shared with E; Draw sets cur, then every E call writes into it.
        /// </summary>
        private static Slot cur;
        private static Color eCol;
        private static Vector2 eTex;

        private sealed class Slot
        {
            /// <summary>
            /// Raised by each Draw; InfluenceSlotFx compares it to know when to rebuild meshes.
            /// </summary>
            public int Version;
            /// <summary>
            /// The unscaled time before which Touch will not redraw again.
            /// </summary>
            public float Next;
            public Color Tint, Spark, Halo;
            /// <summary>
            /// Derived from the Id; it offsets the noise and seeds the mote paths, so each
            /// influence moves differently.
            /// </summary>
            public int Seed;
            public string Style;

            // Starts below any frame count, so the first Touch is never taken for a repeat.
            public int Touched = -1;

            // Two layers: [0] the veil, [1] the motes or runes drawn over it.
            public readonly List<UIVertex>[] Verts = { new List<UIVertex>(), new List<UIVertex>() };
            /// <summary>
            /// A texture for each layer, filled by Layer during Draw.
            /// </summary>
            public readonly Texture[] Tex = new Texture[2];
        }

        private static readonly Dictionary<string, Slot> slots = new Dictionary<string, Slot>();

        public static void Ensure(Influences.Def d)
        {
            // There is one Slot per Id. A later def with the same Id keeps the colours and style
            // captured the first time.
            if (slots.ContainsKey(d.Id)) return;
            Slot s = new Slot
            {
                Tint = d.Color,
                Spark = d.Spark,
                Halo = d.Halo,
                Seed = d.Id.GetStableHashCode(),
                Style = d.Style
            };
            slots[d.Id] = s;
            // Draws at time 0 so geometry exists before the first Touch.
            Draw(s, 0f);
        }

        public static int Version(Influences.Def d)
        {
            // Returns -1 for an unknown Id.
            return slots.TryGetValue(d.Id, out Slot s) ? s.Version : -1;
        }

        public static List<UIVertex> Verts(Influences.Def d, int layer)
        {
            return d != null && slots.TryGetValue(d.Id, out Slot s) ? s.Verts[layer] : null;
        }

        public static Texture TexOf(Influences.Def d, int layer)
        {
            return d != null && slots.TryGetValue(d.Id, out Slot s) ? s.Tex[layer] : null;
        }

        public static void Touch(Influences.Def d)
        {
            if (!slots.TryGetValue(d.Id, out Slot s)) return;
            // A second call in the same frame returns here, whichever slot makes it.
            if (s.Touched == Time.frameCount) return;

            // Redrawn at most once per frame and at most thirty times a second, and not at all under
            // reduced motion.
            s.Touched = Time.frameCount;
            float t = Time.unscaledTime;
            if (t < s.Next || (Plugin.ReducedMotion != null && Plugin.ReducedMotion.Value)) return;

            // Two sixtieths of a second caps redraws at thirty per second. For example, a draw at
            // t = 10.0 sets Next to about 10.033, so a call at 10.02 is skipped.
            s.Next = t + 2f / 60f;
            Draw(s, t);
        }

        // Moves on to the next layer (the second at most) and binds its texture.
        private static void Layer(Texture tex)
        {
            // curLayer goes -1, then 0, then 1, and then stays at 1. If the runic background fails
            // to load, the runes become layer 0.
            curLayer = curLayer < 1 ? curLayer + 1 : 1;
            cur.Tex[curLayer] = tex;
        }

        private static int curLayer = -1;

        private static bool Ready()
        {
            // Until the fog texture loads, Ready returns false and Draw does nothing, for the
            // runic style as well.
            if (fogTex == null)
            {
                Sprite fog = UiKit.LoadSprite("PassiveTree.jewel.zone.fog-cloud.png", 100f);
                fogTex = fog != null ? fog.texture : null;
            }

            if (dotTex == null)
            {
                // A soft radial falloff for the motes.
                dotTex = new Texture2D(32, 32, TextureFormat.RGBA32, mipChain: false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    name = "PT_InfluenceDot"
                };
                Texture2D t = (Texture2D)dotTex;
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Maps pixel centres to the range -1..1 on each axis.
                        float px = (x + 0.5f) / 32f * 2f - 1f, py = (y + 0.5f) / 32f * 2f - 1f;
                        float r2 = px * px + py * py;
                        // Alpha is exp(−6r²), cut to zero outside the unit circle: about 1 at the
                        // centre, about 0.22 at r = 0.5, and 0 at the corners.
                        t.SetPixel(x, y, new Color(1f, 1f, 1f,
                            Mathf.Clamp01(Mathf.Exp(-r2 * 6f)) * (r2 < 1f ? 1f : 0f)));
                    }
                t.Apply();
                // Keeps the generated texture alive across scene loads.
                Object.DontDestroyOnLoad(t);
            }

            return fogTex != null;
        }

        // Three octaves of Perlin noise.
        private static float Fbm(float x, float y)
        {
            // The weights add up to 1, so the sum stays in about the same range as a single Perlin
            // sample; the offsets decorrelate the octaves.
            return 0.57f * Mathf.PerlinNoise(x, y)
                 + 0.28f * Mathf.PerlinNoise(2f * x + 5.2f, 2f * y + 1.3f)
                 + 0.15f * Mathf.PerlinNoise(4f * x + 9.7f, 4f * y + 3.1f);
        }

        // How far a point lies inside the slot's body: the square with its corners cut to a diamond,
        // fading to zero at the edges.
        private static float Inside(float u, float v)
        {
            // The distance to the nearest side, which is 0.5 at the centre.
            float edge = Mathf.Min(Mathf.Min(u, 1f - u), Mathf.Min(v, 1f - v));
            // The distance to the nearest diagonal cut, less 0.1. At the centre edge is 0.5 and
            // diamond is 0.9; min(0.5, 0.63)/0.07 clamps to 1. At (0.05, 0.05) diamond is 0, so
            // the result is 0.
            float diamond = Mathf.Min(Mathf.Min(u + v, 2f - u - v), Mathf.Min(1f - u + v, 1f + u - v)) - 0.1f;
            return Mathf.Clamp01(Mathf.Min(edge, diamond * 0.7f) / 0.07f);
        }

        private static void Draw(Slot s, float time)
        {
            // When not ready, Version is not raised and the old vertices are kept.
            if (!Ready()) return;

            cur = s;
            curLayer = -1;
            s.Verts[0].Clear();
            s.Verts[1].Clear();
            // Draw runs synchronously, so readers never see the half-filled lists.
            s.Version++;

            // The runic style replaces both the veil and the motes.
            if (s.Style == "runic") { DrawRunic(time); return; }

            Layer(fogTex);

            float T = time * 0.35f;
            // The veil tint is the influence colour moved 30% towards white.
            Color fogTint = Color.Lerp(s.Tint, Color.white, 0.3f);

            // Both passes go into layer 0 with different scale, direction, strength and drift;
            // pass 1 is drawn over pass 0.
            for (int pass = 0; pass < 2; pass++)
            {
                float sc = pass == 0 ? 0.62f : 0.9f;
                float dir = pass == 0 ? 1f : -1f;
                float strength = pass == 0 ? 0.42f : 0.3f;
                Vector2 drift = pass == 0 ? new Vector2(0.035f * T, 0.012f * T) : new Vector2(-0.028f * T + 0.37f, 0.02f * T + 0.23f);

                for (int j = 0; j < GenN; j++)
                    for (int i = 0; i < GenN; i++)
                    {
                        // The corners are emitted as (i,j), (i,j+1), (i+1,j+1), (i+1,j), which
                        // InfluenceLayer reads back as one quad.
                        Vtx(pass, i, j, sc, T, dir, strength, drift, fogTint, s.Seed);
                        Vtx(pass, i, j + 1, sc, T, dir, strength, drift, fogTint, s.Seed);
                        Vtx(pass, i + 1, j + 1, sc, T, dir, strength, drift, fogTint, s.Seed);
                        Vtx(pass, i + 1, j, sc, T, dir, strength, drift, fogTint, s.Seed);
                    }

            }

            Layer(dotTex);
            Color sparkC = s.Spark;
            Color haloC = s.Halo;
            for (int s0 = 0; s0 < 5; s0++)
            {
                // Each mote lives 2.5 to 5 seconds per cycle.
                float period = 2.5f + 2.5f * Hash(s.Seed, s0, 0);
                float phase = Hash(s.Seed, s0, 1) * period + s0 * 1.3f;
                // Each new cycle reseeds start, heading, turn and speed with Seed + cycle, so the
                // mote reappears somewhere else; age runs from 0 to period.
                float cycle = Mathf.Floor((time + phase) / period);
                float age = time + phase - cycle * period;
                int cycleI = (int)cycle;

                Vector2 start = new Vector2(0.2f + 0.6f * Hash(s.Seed + cycleI, s0, 2),
                                            0.2f + 0.6f * Hash(s.Seed + cycleI, s0, 3));
                float heading = Hash(s.Seed + cycleI, s0, 4) * 6.2832f;
                float turn = (Hash(s.Seed + cycleI, s0, 5) - 0.5f) * 1.6f;
                float speed = 0.05f + 0.04f * Hash(s.Seed + cycleI, s0, 6);

                // sin² gives a fade that is 0 at birth and death and 1 midway. With period 4 and
                // age 1, life is 0.5.
                float life = Mathf.Sin(Mathf.PI * age / period);
                life *= life;
                if (life < 0.01f) continue;

                // Drawn from tail to head, so the head lands on top.
                for (int k = trailLen - 1; k >= 0; k--)
                {
                    // Each trail dot lags 0.09 s along the path; dots from before the mote's birth
                    // are skipped.
                    float a = age - k * 0.09f;
                    if (a < 0f) continue;
                    float h = heading + turn * a;
                    Vector2 c = start + new Vector2(Mathf.Cos(h), Mathf.Sin(h)) * speed * a
                              + new Vector2(0f, 0.015f * Mathf.Sin(a * 2.3f + s0));

                    // The head radius is 0.055; the trail dots for k = 1..4 are 0.0255, 0.021,
                    // 0.0165 and 0.012.
                    float r = k == 0 ? 0.055f : 0.03f * (1f - k * 0.15f);
                    // Trail brightness falls from 0.24 at k = 1 to 0.06 at k = 4, and Inside fades
                    // motes near the slot edges.
                    float bright = life * (k == 0 ? 0.95f : 0.3f * (1f - k * 0.2f)) * Inside(c.x, c.y);
                    Dot(c, r, new Color(sparkC.r, sparkC.g, sparkC.b, bright));
                    // A soft halo only around the head, 2.6 times wider at 35% brightness.
                    if (k == 0) Dot(c, r * 2.6f, new Color(haloC.r, haloC.g, haloC.b, bright * 0.35f));
                }
            }
        }

        private static void DrawRunic(float time)
        {
            // A failed load leaves the field null, so it is tried again on each draw.
            if (runicBack == null)
            {
                Sprite b = UiKit.LoadSprite("PassiveTree.influence.runic.png", 100f);
                runicBack = b != null ? b.texture : null;
            }
            if (runicRunes == null)
            {
                Sprite r = UiKit.LoadSprite("PassiveTree.influence.runic-runes.png", 100f);
                runicRunes = r != null ? r.texture : null;
            }

            // One full cycle every RunicPeriod seconds.
            float omega = time * 6.2832f / RunicPeriod;

            if (runicBack != null)
            {
                Layer(runicBack);
                // Alpha breathes between 0.94 and 1.0.
                float breathe = 0.97f + 0.03f * Mathf.Sin(omega);

                for (int j = 0; j < RunicLevel; j++)
                    for (int i = 0; i < RunicLevel; i++)
                    {
                        RunicVtx(i, j, RunicLevel, omega, breathe);
                        RunicVtx(i, j + 1, RunicLevel, omega, breathe);
                        RunicVtx(i + 1, j + 1, RunicLevel, omega, breathe);
                        RunicVtx(i + 1, j, RunicLevel, omega, breathe);
                    }
            }

            if (runicRunes != null)
            {
                Layer(runicRunes);
                for (int i = 0; i < RunePlaces.GetLength(0); i++)
                {
                    // The runes are staggered by a quarter of a period each; Repeat wraps phase
                    // into 0..1.
                    float phase = Mathf.Repeat(time / RunicPeriod + i * 0.25f, 1f);
                    float fs = Mathf.Sin(Mathf.PI * phase);
                    // Alpha peaks at 0.9 mid-phase and fades to zero at both ends.
                    float a = fs * fs * 0.9f;
                    if (a < 0.01f) continue;

                    // Columns are x, y measured from the top, and a glyph index into a 4×4 atlas.
                    int glyph = (int)RunePlaces[i, 2];
                    float ex = RunePlaces[i, 0];
                    // Y is flipped because vertices are y-up, and the rune rises with phase.
                    float ey = 1f - RunePlaces[i, 1] + RunicRise * phase;
                    float rho = 0.078125f;
                    // Atlas rows count from the top: glyph 5 is column 1, row 1, so u runs
                    // 0.25..0.5 and v runs 0.5..0.75.
                    float u0 = (glyph % RunicGlyphsPerRow) / (float)RunicGlyphsPerRow;
                    float u1 = u0 + 1f / RunicGlyphsPerRow;
                    float v1 = 1f - (glyph / RunicGlyphsPerRow) / (float)RunicGlyphsPerRow;
                    float v0 = v1 - 1f / RunicGlyphsPerRow;

                    E.Color(new Color(1f, 1f, 1f, a));
                    E.Tex(u0, v0); E.Vtx(ex - rho, ey - rho, 0f);
                    E.Tex(u0, v1); E.Vtx(ex - rho, ey + rho, 0f);
                    E.Tex(u1, v1); E.Vtx(ex + rho, ey + rho, 0f);
                    E.Tex(u1, v0); E.Vtx(ex + rho, ey - rho, 0f);
                }
            }
        }

        private static readonly Color RunicFog = new Color(0.37f, 0.67f, 0.75f);

        private static void RunicVtx(int i, int j, int N, float omega, float breathe)
        {
            float u = i / (float)N, v = j / (float)N, dx = u - 0.5f, dy = v - 0.5f;
            // dx runs -0.5..0.5, so u samples only 0.3..0.7 of the texture, with a small wobble
            // driven by omega.
            float gu = 0.5f + 0.4f * dx + 0.009f * Mathf.Sin(7f * v + omega);
            float gv = 0.5f + 0.4f * dy + 0.009f * Mathf.Cos(8f * u - omega);
            float rad = Mathf.Sqrt(dx * dx + dy * dy);
            // White is fully on within radius 0.36 and falls smoothly to 0 at 0.5, so the corners
            // stay clear.
            float white = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(RunicBackWhiteStart, RunicBackWhiteEnd, rad));
            E.Color(new Color(RunicFog.r, RunicFog.g, RunicFog.b, white * breathe));
            E.Tex(gu, gv); E.Vtx(u, v, 0f);
        }

        private static void Vtx(int pass, int i, int j, float sc, float t, float dir, float strength, Vector2 drift, Color tint, int seed)
        {
            float u = i / (float)GenN, v = j / (float)GenN;

            // Uses the seed's low eight bits plus a per-pass shift to move each influence and pass
            // to a different region of noise.
            float ox = (seed & 255) * 0.13f + pass * 4.1f;
            // a and b are offsets centred on zero; they warp val and also shift the texture
            // coordinates.
            float a = Fbm(u * 2.4f + t * dir + ox, v * 2.4f - 0.7f * t) - 0.5f;
            float b = Fbm(u * 2.4f + 7.2f - 0.6f * t, v * 2.4f + 3.1f + 0.8f * t * dir + ox) - 0.5f;
            float val = Fbm(u * 3.8f + 2.1f * a - 0.32f * t + ox, v * 3.8f + 2.1f * b + 0.18f * t);

            // Texture coordinates are scaled by sc about the centre, then warped and drifted. Pass
            // 0 at 0.62 samples a zoomed-in patch.
            Vector2 gp = new Vector2(u, v) * sc + new Vector2(0.5f - sc * 0.5f, 0.5f - sc * 0.5f)
                       + new Vector2(a, b) * 0.12f + drift;

            // The veil is dimmed towards the slot's centre.
            float falloff = 1f - 0.35f * Mathf.Clamp01(1f - new Vector2(u - 0.5f, v - 0.5f).magnitude * 2.4f);

            float lum = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.28f, 0.72f, val));
            // With strength 0.42, lum 1, falloff 1 and Inside 1, alpha is 0.42 × 1.45 ≈ 0.61.
            Color c = new Color(tint.r, tint.g, tint.b, strength * (0.25f + 1.2f * lum) * falloff * Inside(u, v));
            E.Color(c);
            E.Tex(gp.x, gp.y);
            E.Vtx(u, v, 0f);
        }

        private static void Dot(Vector2 c, float r, Color col)
        {
            E.Color(col);
            E.Tex(0f, 0f); E.Vtx(c.x - r, c.y - r, 0f);
            E.Tex(0f, 1f); E.Vtx(c.x - r, c.y + r, 0f);
            E.Tex(1f, 1f); E.Vtx(c.x + r, c.y + r, 0f);
            E.Tex(1f, 0f); E.Vtx(c.x + r, c.y - r, 0f);
        }

        private static float Hash(int seed, int i, int salt)
        {
            // The low 24 bits divided by 2²⁴ give a value in [0, 1).
            int x = seed * 73856093 ^ i * 19349663 ^ salt * 83492791;
            x = unchecked((x ^ (int)((uint)x >> 13)) * 1540483477);
            return ((x ^ (int)((uint)x >> 15)) & 0xFFFFFF) / 16777216f;
        }

        private static Texture runicBack, runicRunes;

        private static readonly float[,] RunePlaces = { { 0.2f, 0.3f, 0f }, { 0.8f, 0.36f, 5f }, { 0.24f, 0.78f, 8f }, { 0.78f, 0.76f, 12f } };

        // Emits vertices into the current layer: colour and texture coordinate are set first, Vtx adds.
        private static class E
        {
            public static void Color(UnityEngine.Color c)
            {
                eCol = c;
            }

            public static void Tex(float u, float v)
            {
                eTex = new Vector2(u, v);
            }

            public static void Vtx(float x, float y, float z)
            {
                // The z argument is ignored; positions always have z = 0.
                UIVertex v = UIVertex.simpleVert;
                v.position = new Vector3(x, y, 0f);
                v.color = eCol;
                v.uv0 = eTex;
                // Layer must have been called first in this Draw, because curLayer is -1 until
                // then.
                cur.Verts[curLayer].Add(v);
            }
        }
    }

    // One layer of an influence's geometry, drawn with that layer's texture and scaled into this rect.
    internal sealed class InfluenceLayer : UnityEngine.UI.MaskableGraphic
    {
        /// <summary>
        /// Set by InfluenceSlotFx.Set and paired with Layer to pick a Slot's list and texture.
        /// </summary>
        public Influences.Def Def;
        public int Layer;

        /// <summary>
        /// Falls back to the default texture when the def has no Slot.
        /// </summary>
        public override Texture mainTexture => InfluenceFog.TexOf(Def, Layer) ?? base.mainTexture;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        // The geometry is stored as quads, four vertices each.
        protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper vh)
        {
            vh.Clear();
            List<UIVertex> src = InfluenceFog.Verts(Def, Layer);
            // Fewer than four vertices leaves the mesh empty.
            if (src == null || src.Count < 4) return;

            Rect r = base.rectTransform.rect;
            UIVertex[] quad = new UIVertex[4];
            // The k + 3 check drops any incomplete quad at the end.
            for (int k = 0; k + 3 < src.Count; k += 4)
            {
                for (int q = 0; q < 4; q++)
                {
                    UIVertex v = src[k + q];
                    // Scales 0..1 into the rect. For example, with xMin −32 and width 64, x = 0.25
                    // becomes −16.
                    v.position = new Vector3(r.xMin + v.position.x * r.width, r.yMin + v.position.y * r.height, 0f);
                    quad[q] = v;
                }
                vh.AddUIVertexQuad(quad);
            }
        }
    }
}
