/*
 * Play starts a coroutine that, over secs seconds, lays a dark entry hole and slides one mound
 * sheet from the start to the end point. While the bird is under, it drops furrow patches every
 * Step metres and throws clods, stones and dig sounds; at the end it removes the mound and lays a
 * dark exit hole. Every patch is a Sheet in one static list: Lay adds patches and keeps the cap,
 * Drape fits a sheet to the terrain, and Tint sets its brightness and alpha. A single Fader object
 * fades, sinks and destroys the timed sheets each frame. Ready builds the materials and their
 * generated textures once, on first use.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace PassiveTree.Ravens
{
    // --- A Raven dive through the ground --------------------------------------------------------
    // For the time a bird is under the soil: patches of earth laid over the terrain, a mound that
    // rises and falls over the bird, and dark holes where it goes in and comes out.
    public static class DiveFurrow
    {
        // A sheet is a patch of soil laid over the ground: a small grid, long along the line of the
        // dive and narrow across it, its vertices raised by a hump.
        private sealed class Sheet
        {
            public GameObject Go; public Mesh Mesh; public MeshRenderer Skin;
            /// <summary>
            /// Flat holds each vertex's level offset from the centre and is never changed; Drape
            /// rebuilds Verts from it and Hump. A Life of zero or less means the Fader neither
            /// fades nor drops the sheet.
            /// </summary>
            public Vector3[] Verts, Flat; public float[] Hump; public float Born, Life;
            /// <summary>
            /// Tint sends this to the shader; the dive loop and the Fader rewrite it before each
            /// Tint.
            /// </summary>
            public float Alpha = 1f;
            public bool Furrow;       // the dragged furrow, counted
        }
        /// <summary>
        /// Lay only appends and removals keep order, so index 0 is always the oldest live sheet.
        /// </summary>
        private static readonly List<Sheet> sheets = new List<Sheet>();

        // --- Tuning ----------------------------------------------------------------------------
        private const float Step       = 0.42f;     // metres between patches: overlapping, not beads
        private const float PatchLong  = 1.05f;     // metres along the line
        private const float PatchWide  = 1.5f;      // metres across it
        private const float Ridge      = 0.09f;     // lift of a furrow patch's middle
        private const float MoundRadius = 0.95f;
        private const float MoundHeight = 0.32f;    // largest lift of the rising heap, metres
        private const float Linger     = 8f;         // how long a furrow patch stays
        /// <summary>
        /// Settle also scales the noise coordinates of the furrow hump in Run, so changing it
        /// alters the patch shape as well as the fade.
        /// </summary>
        private const float Settle     = 2.5f;      // and the extra it takes to sink out of sight
        /// <summary>
        /// Holes and the mound count against the cap as well as furrow patches.
        /// </summary>
        private const int   MaxPatches = 90;         // cap on live patches
        /// <summary>
        /// Five quads a side gives 6 × 6 = 36 vertices and 50 triangles per patch.
        /// </summary>
        private const int   Grid       = 5;          // quads per side of a patch
        /// <summary>
        /// Eight quads a side gives 81 vertices.
        /// </summary>
        private const int   MoundGrid  = 8;          // a mound is one patch shaped to a dome, so it needs more verts

        // --- Diagnostics -----------------------------------------------------------------------
        public static int Laid, Alive, Mounds, Sprays;

        // --- The ground ------------------------------------------------------------------------
        private static Material[] soil;   // a few variants so the furrow is not one repeated stamp
        private static Material dark;     // the dark hole where the bird goes in and comes out
        private static readonly int idColor = Shader.PropertyToID("_Color");
        private static Shader shader;
        private static MaterialPropertyBlock block;

        // Cheap value noise for the soil textures.
        private static float Hash(int x, int y, int s)
        {
            // Integer products wrap rather than throw, and the final mask keeps 16 bits, so the
            // result is always in 0..1 even when h is negative.
            int h = x * 374761393 + y * 668265263 + s * 1442695041;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xffff) / 65535f;
        }
        private static float Noise(float x, float y, int s)
        {
            // Bilinear blend of the four lattice hashes with smoothstep weights: at x = 2.25, X =
            // 2, fx = 0.25 and the weight u = 0.156.
            int X = Mathf.FloorToInt(x), Y = Mathf.FloorToInt(y);
            float fx = x - X, fy = y - Y;
            float u = fx * fx * (3f - 2f * fx), v = fy * fy * (3f - 2f * fy);
            return Mathf.Lerp(Mathf.Lerp(Hash(X, Y, s), Hash(X + 1, Y, s), u),
                              Mathf.Lerp(Hash(X, Y + 1, s), Hash(X + 1, Y + 1, s), u), v);
        }
        private static float Fbm(float x, float y, int s)
        {
            // Four octaves at half the weight each, 0.5 + 0.25 + 0.125 + 0.0625, so the sum stays
            // below 0.94. Each octave uses its own seed, s + 31 per step.
            float sum = 0f, a = 0.5f;
            for (int o = 0; o < 4; o++) { sum += a * Noise(x, y, s + o * 31); x *= 2.03f; y *= 2.03f; a *= 0.5f; }
            return sum;
        }

        // Stones as Voronoi cells over a noisy loam, darkened where the cells meet and lighter near
        // their centres, fading out at a ragged rim. The hole variant darkens the middle.
        private static Texture2D SoilTexture(int seed, bool hole)
        {
            const int T = 128;
            Texture2D tex = new Texture2D(T, T, TextureFormat.RGBA32, true) { name = "PT_DiveSoil" + seed,
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color32[] px = new Color32[T * T];
            Color lo = new Color(0.16f, 0.11f, 0.07f), hi = new Color(0.31f, 0.22f, 0.14f), lm = new Color(0.46f, 0.36f, 0.25f);
            List<Vector2> sites = new List<Vector2>();
            System.Random rnd = new System.Random(seed);
            // 34 cell centres in the unit square, drawn from a seeded generator so a given seed
            // always gives the same texture.
            for (int i = 0; i < 34; i++) sites.Add(new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble()));

            for (int y = 0; y < T; y++)
            {
                for (int x = 0; x < T; x++)
                {
                    float u = (x + 0.5f) / T, v = (y + 0.5f) / T;
                    // 9 exceeds any squared distance inside the unit square (at most 2), so the
                    // first two sites always replace these.
                    float f1 = 9f, f2 = 9f;
                    foreach (Vector2 s in sites)
                    {
                        float d = (new Vector2(u, v) - s).sqrMagnitude;
                        // f1 and f2 hold the nearest and second-nearest squared distances to a
                        // site.
                        if (d < f1) { f2 = f1; f1 = d; }
                        else if (d < f2) f2 = d;
                    }
                    // The gap between the two nearest distances is zero on the line between two
                    // cells. Crack is then 1 and drops to 0 once the gap reaches 0.035.
                    float edge = Mathf.Sqrt(f2) - Mathf.Sqrt(f1);
                    float crack = 1f - Mathf.Clamp01(edge / 0.035f);                // cells meet in a crack,
                    float soildi = Fbm(u * 7f, v * 7f, seed);                        // over a noisy loam,
                    float lip = Mathf.Clamp01(1f - Mathf.Sqrt(f1) / 0.16f);         // with more light the nearer the centre
                    Color c = Color.Lerp(lo, hi, soildi);
                    // About one pixel in fifteen, those whose hash passes 0.93, gets an extra 0.6
                    // push toward the light colour and shows as a speck.
                    c = Color.Lerp(c, lm, Mathf.Clamp01(lip * 0.55f + (Hash(x, y, seed) > 0.93f ? 0.6f : 0f)));
                    c = Color.Lerp(c, lo * 0.55f, crack * 0.85f);                   //   and shadow along the crack
                    // Darkening is full at the centre and stops about 0.375 from it in uv, where
                    // 1.2 − 0.375 × 3.2 reaches zero.
                    if (hole) c = Color.Lerp(c, lo * 0.35f, Mathf.Clamp01(1.2f - Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 3.2f));  // the dark middle of the hole
                    float r = Mathf.Sqrt((u - 0.5f) * (u - 0.5f) + (v - 0.5f) * (v - 0.5f)) * 2f;         // 0 centre, 1 edge
                    // The rim radius wanders between about 0.56 and 1.0 as the noise runs over
                    // 0..1.
                    float boundary = 0.78f + (Fbm(u * 5f + 3f, v * 5f, seed + 7) - 0.5f) * 0.45f;          // a ragged rim, not a circle
                    // Alpha is 1 inside boundary − 0.22, falls smoothly to 0 at boundary, and
                    // stays 0 beyond it.
                    float a = 1f - Mathf.SmoothStep(boundary - 0.22f, boundary, r);        // soil to nothing
                    // r < 1 keeps these lone stones inside the circle touching the texture's
                    // edges.
                    if (a < 0.05f && r < 1f && Hash(x * 3, y * 5, seed) > 0.975f) { a = 0.9f; c = (Color)lm * 0.9f; }   // a stone lying alone past the rim
                    a *= Mathf.Lerp(0.82f, 1f, soildi);                                     //   and some patches are thinner
                    px[y * T + x] = (Color32)new Color(c.r, c.g, c.b, a);
                }
            }
            tex.SetPixels32(px);
            // Mipmaps are built, and the pixel copy in CPU memory is released, so the texture
            // can't be read or changed afterwards.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// Builds three soil materials (seeds 11, 28 and 45) and one hole material (seed 97) once.
        /// It returns false, so Play does nothing, when the Sprites/Default shader can't be found.
        /// Soil and dark are set in the same call, so a non-null soil means dark exists too.
        /// </summary>
        private static bool Ready()
        {
            if (soil != null) return true;
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return false;
            soil = new Material[3];
            for (int i = 0; i < soil.Length; i++)
                soil[i] = new Material(shader) { name = "PT_DiveSoil" + i, mainTexture = SoilTexture(11 + i * 17, false), renderQueue = 3001 };
            dark = new Material(shader) { name = "PT_DiveHole", mainTexture = SoilTexture(97, true), renderQueue = 3001 };
            return true;
        }

        // Rough brightness of the scene from the ambient light and the sun, so the unlit patches
        // roughly match the lit ground around them.
        private static float Light()
        {
            // Example: ambient grey 0.4 and a white sun of intensity 1 pointing straight down give
            // 0.5 + 0.75 = 1.25, clamped to 1.15. A sun pointing upward, below the horizon, adds
            // nothing.
            float ambient = RenderSettings.ambientLight.grayscale;
            Light sun = RenderSettings.sun;
            float dir = sun != null && sun.isActiveAndEnabled
                ? sun.intensity * sun.color.grayscale * Mathf.Clamp01(-sun.transform.forward.y * 1.5f) : 0f;
            return Mathf.Clamp(ambient * 1.25f + dir * 0.75f, 0.12f, 1.15f);
        }

        // Two triangles per quad.
        private static int[] Tris(int g)
        {
            // Vertex (row, column) has index row × (g + 1) + column, so c and d are the same
            // corners one row further along. g = 5 gives 150 indices.
            int[] t = new int[g * g * 6]; int k = 0;
            for (int ri = 0; ri < g; ri++)
                for (int ci = 0; ci < g; ci++)
                {
                    int a = ri * (g + 1) + ci, b = a + 1, c = a + g + 1, d = c + 1;
                    t[k++] = a; t[k++] = c; t[k++] = b;  t[k++] = b; t[k++] = c; t[k++] = d;
                }
            return t;
        }

        // One flat grid on the ground, oriented along the dive, with a hump value per vertex that
        // Drape turns into height.
        private static Sheet Make(Material m, int g, float lengthM, float widthM, Vector3 dir,
                                  System.Func<float, float, float> hump)
        {
            GameObject go = new GameObject("PT_DiveFurrow");
            Sheet s = new Sheet { Go = go, Verts = new Vector3[(g + 1) * (g + 1)], Flat = new Vector3[(g + 1) * (g + 1)],
                                  Hump = new float[(g + 1) * (g + 1)] };

            // The direction is flattened to the ground; one that is vertical or zero falls back to
            // world forward, so Normalize and Cross always have a usable vector.
            Vector3 ahead = dir; ahead.y = 0; if (ahead.sqrMagnitude < 1e-4f) ahead = Vector3.forward;
            ahead.Normalize();
            // Both vectors are unit length and at right angles, so across is unit length too.
            Vector3 across = Vector3.Cross(Vector3.up, ahead);
            Vector2[] uv = new Vector2[s.Verts.Length];
            for (int ri = 0; ri <= g; ri++)
                for (int ci = 0; ci <= g; ci++)
                {
                    int i = ri * (g + 1) + ci;
                    float cu = (ci / (float)g) * 2f - 1f;           // -1..1 across
                    float cv = (ri / (float)g) * 2f - 1f;            // -1..1 along
                    // Rows run along the dive and columns across it, so lengthM and widthM are the
                    // full extents from edge to edge.
                    s.Flat[i] = across * (cu * widthM * 0.5f) + ahead * (cv * lengthM * 0.5f);
                    // The hump callback gets centred coordinates in −1..1, which is why the round
                    // shapes in Run test u² + v².
                    s.Hump[i] = hump(cu, cv);
                    uv[i] = new Vector2(ci / (float)g, ri / (float)g);
                }

            s.Mesh = new Mesh { name = "PT_DiveFurrow" };
            // Marked dynamic because Drape rewrites the vertices, every frame in the mound's case.
            s.Mesh.MarkDynamic();
            // Verts are still all zero here; the first Drape gives them their heights.
            s.Mesh.vertices = s.Verts; s.Mesh.uv = uv; s.Mesh.triangles = Tris(g);

            MeshFilter mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = s.Mesh;
            s.Skin = go.AddComponent<MeshRenderer>();
            s.Skin.sharedMaterial = m;     // shared: never destroyed per patch
            s.Skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            s.Skin.receiveShadows = false; s.Skin.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            return s;
        }

        // Each vertex follows the ground under it, measured from the reference height at the centre;
        // a miss or a jump larger than a patch's width counts as flat.
        private static void Drape(Sheet s, Vector3 at, float lift)
        {
            GroundSurface surface = GroundSurface.At(at);
            float avg = surface.Reference;
            if (float.IsNaN(avg)) avg = at.y;
            Vector3 origin = new Vector3(at.x, avg, at.z);
            // Rotation stays identity, so the world-space offsets in Flat need no further turning.
            s.Go.transform.SetPositionAndRotation(origin, Quaternion.identity);
            const float Anchor = 0.035f;                                      // just above the ground
            for (int i = 0; i < s.Verts.Length; i++)
            {
                Vector3 f = s.Flat[i];
                float h = surface.Height(origin + f);
                // Heights are relative to the reference: with avg 10, ground at 11.2 gives 1.2,
                // but ground at 12 is over 1.5 m off and gives 0.
                float local = float.IsNaN(h) || Mathf.Abs(h - avg) > PatchWide ? 0f : h - avg;   // a miss contributes nothing, not NaN
                s.Verts[i] = new Vector3(f.x, local + Anchor + s.Hump[i] * lift, f.z);
            }
            s.Mesh.vertices = s.Verts;
            // Bounds must follow the new heights or the sheet could be culled while it is on
            // screen.
            s.Mesh.RecalculateBounds();
        }

        /// <summary>
        /// One property block is shared by every sheet. Reading the renderer's own values into it
        /// first means each sheet keeps its own settings, with only _Color rewritten.
        /// </summary>
        private static void Tint(Sheet s, float light)
        {
            if (block == null) block = new MaterialPropertyBlock();
            s.Skin.GetPropertyBlock(block);
            block.SetColor(idColor, new Color(light, light, light, s.Alpha));
            s.Skin.SetPropertyBlock(block);
        }

        private static void Drop(Sheet s)
        {
            // A mesh built in code is not destroyed with its GameObject, so it is destroyed here
            // on its own. The material is shared and is left alone.
            if (s.Mesh != null) Object.Destroy(s.Mesh);
            if (s.Go != null) Object.Destroy(s.Go);
        }

        public static void Play(Vector3 from, Vector3 to, float secs)
        {
            // Headless runs do nothing, and secs ≤ 0 stops here before Run divides by it.
            if (Env.Headless || secs <= 0f || !Ready()) return;
            RavenLooks.Runner.Go(Run(from, to, secs));
        }

        // A hole where the bird goes in, one mound that rises as it goes down and falls as it comes
        // up, a furrow laid behind it while it is under, and a hole where it comes out.
        private static System.Collections.IEnumerator Run(Vector3 from, Vector3 to, float secs)
        {
            Vector3 dir = to - from; dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) dir = Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, dir.normalized);

            // With secs = 2, sink = 0.15 and rise = 0.9: the bird stays at the entry for 0.3 s,
            // travels until 1.8 s, then holds at the exit. When secs ≤ 0.5, sink reaches rise, so
            // pos jumps straight to the end and no furrow, spray or sound is made.
            float sink = 0.3f / secs, rise = 1.0f - 0.2f / secs;    // fraction of the dive going down, coming up

            // The entry hole.
            Lay(dark, from, dir, 1.9f, 1.9f, 0.10f, 10f,
                (u, v) => { float r2 = Mathf.Clamp01(u * u + v * v); return r2 < 0.40f ? 0f : (1f - r2) * 0.8f; });

            // The mound is ONE sheet that follows the bird, a round dome of the same soil.
            Sheet mound = Make(soil[0], MoundGrid, 2.28f, 1.9f, dir,
                (u, v) => { float r2 = Mathf.Clamp01(u * u + v * v); return (1f - r2) * (1f - r2) * (0.8f + 0.4f * Noise(u * 3f + 5f, v * 3f, 3)); });
            // Made directly rather than through Lay, so its Life is 0. The Fader holds it, and
            // Lay's cap never takes it.
            sheets.Add(mound);
            Mounds++;

            float t0 = Time.time, nextSpray = 0f, nextSound = 0f, nextStone = 0f;
            Vector3 last = from;
            int flip = 1;
            try
            {
                while (true)
                {
                    float f = (Time.time - t0) / secs;
                    if (f >= 1f) break;
                    // d stays 0 before sink and 1 after rise. The division is only reached when
                    // sink ≤ f < rise, so rise − sink is never zero there.
                    float d = f < sink ? 0f : f < rise ? (f - sink) / (rise - sink) : 1f;
                    Vector3 pos = Vector3.Lerp(from, to, d);
                    // Rising to a full mound and back, with a height that rolls a little all the
                    // time, so the heap breathes like soil that is still settling.
                    float life = Mathf.Clamp01((f - sink * 0.5f) / Mathf.Max(0.01f, sink)) * Mathf.Clamp01((1f - f) / 0.08f);
                    // The swell stays within 0.72 to 1.28 of the mound height.
                    float swell = 1f + 0.18f * Mathf.Sin(Time.time * 17f) + 0.1f * Mathf.Sin(Time.time * 29f + 1.3f);
                    Drape(mound, pos + dir.normalized * 0.25f, MoundHeight * life * swell);
                    mound.Alpha = life;
                    Tint(mound, Light());

                    // While the bird is under the ground.
                    if (f >= sink && f < rise)
                    {
                        Vector3 delta = pos - last; delta.y = 0f;
                        // last walks toward the bird in fixed steps, and any remainder waits for
                        // the next frame. A 1 m move lays two patches and carries 0.16 m. During
                        // the sink phase pos equals from, so the first patch follows the entry
                        // hole.
                        while (delta.magnitude >= Step)
                        {
                            last += delta.normalized * Step;
                            delta = pos - last; delta.y = 0f;
                            // Off a little to either side and at a slightly different bearing, so
                            // the line is broken rather than ruled.
                            Vector3 at = last + side * Random.Range(-0.12f, 0.12f);
                            Vector3 turned = Quaternion.Euler(0f, Random.Range(-14f, 14f), 0f) * dir;
                            Lay(soil[Random.Range(0, soil.Length)], at, turned,
                                PatchLong * Random.Range(0.9f, 1.25f), PatchWide * Random.Range(0.85f, 1.15f), Ridge,
                                Linger + Random.Range(-1f, 1.5f),
                                (pu, pv) => (1f - pu * pu) * (0.7f + 0.6f * Noise(pu * Settle + at.x, pv * Settle + at.z, 9)),
                                true);
                        }

                        // Earth thrown out to either side, and the odd stone.
                        if (Time.time >= nextSpray)
                        {
                            // flip changes sign on every spray, so the throws alternate sides
                            // every 0.055 s.
                            nextSpray = Time.time + 0.055f; flip = -flip; Sprays++;
                            Vector3 at = pos + side * flip * Random.Range(0.35f, 0.75f) + Vector3.up * 0.10f;
                            GameObject p = RavenLooks.Puff(Clods, at, Random.Range(0.9f, 1.35f), 0.25f, Earth);
                            // A null effect is skipped; the dive goes on without it.
                            if (p != null) VanillaLook.Thin(p, 0.8f, 0.8f);
                        }
                        if (Time.time >= nextStone)
                        {
                            nextStone = Time.time + 0.16f;
                            GameObject s = RavenLooks.Puff(Stones, pos + Vector3.up * 0.15f, 0.55f, 0.12f, Earth);
                            if (s != null) VanillaLook.Thin(s, 0.45f, 0.6f);
                        }
                        if (Time.time >= nextSound) { nextSound = Time.time + 0.30f; Sound(pos); }
                    }

                    // One pass per frame; everything above is timed from Time.time, not from how
                    // many frames have passed.
                    yield return null;
                }
            }
            finally { sheets.Remove(mound); Drop(mound); }

            // The exit hole.
            Lay(dark, to, dir, 2.6f, 2.6f, 0.12f, 11f,
                (u, v) => { float r2 = Mathf.Clamp01(u * u + v * v); return r2 < 0.35f ? 0.15f * r2 / 0.35f : (1f - r2) * 1.1f; });
        }

        // Dig sounds from the game's own set, played quieter.
        private static readonly string[] Digging = { "sfx_moleman_stonedust", "sfx_build_cultivator", "sfx_HiveQueen_burrow" };
        // Earth and stone, the two things a dive moves.
        private static readonly string[] Clods  = { "fx_footstep_dirt_land", "fx_footstep_stone_land" };
        private static readonly string[] Stones = { "vfx_RockHit", "vfx_RockDestroyed" };
        private static readonly Color Earth = new Color(0.42f, 0.31f, 0.2f, 1f);
        private static void Sound(Vector3 at)
        {
            GameObject go = VanillaLook.Play(Digging, at, Quaternion.identity, false);
            if (go == null) return;
            // Inactive children are included, and every ZSFX found plays at 55% of its own volume.
            foreach (ZSFX z in go.GetComponentsInChildren<ZSFX>(true)) z.SetVolumeModifier(z.GetVolumeModifier() * 0.55f);
        }

        // Lays one patch, retiring old ones past the cap.
        private static void Lay(Material m, Vector3 at, Vector3 dir, float lengthM, float widthM,
                                float lift, float life, System.Func<float, float, float> hump, bool furrow = false)
        {
            if (m == null) return;
            // FindIndex returns the first match, which is the oldest timed patch. Only held sheets
            // such as a live mound are passed over.
            while (sheets.Count >= MaxPatches)
            {
                // The oldest furrow or timed patch goes first; when none is left, the cap is exceeded.
                int i = sheets.FindIndex(x => x.Furrow || x.Life > 0f);
                if (i < 0) break;
                Drop(sheets[i]); sheets.RemoveAt(i);
            }
            Sheet s = Make(m, Grid, lengthM, widthM, dir, hump);
            s.Born = Time.time; s.Life = life; s.Furrow = furrow;
            Drape(s, at, lift);
            sheets.Add(s);
            if (furrow) Laid++;
            // Cheap after the first call; it also brings the Fader back if its object has been
            // destroyed.
            Fader.Ensure();
        }

        private sealed class Fader : MonoBehaviour
        {
            private static Fader one;
            public static void Ensure()
            {
                if (one != null) return;
                GameObject go = new GameObject("PT_DiveFurrowFader");
                DontDestroyOnLoad(go);            // survives scene loads
                one = go.AddComponent<Fader>();
            }
            /// <summary>
            /// Walking backward lets RemoveAt run without skipping the next sheet.
            /// </summary>
            private void Update()
            {
                float now = Time.time;
                float lit = Light();
                int live = 0;
                for (int i = sheets.Count - 1; i >= 0; i--)
                {
                    Sheet s = sheets[i];
                    // A sheet whose object was destroyed elsewhere compares equal to null and is
                    // only removed from the list.
                    if (s.Go == null) { sheets.RemoveAt(i); continue; }
                    if (s.Life <= 0f) { live++; continue; }            // no lifetime: held, not faded here
                    float age = now - s.Born;
                    if (age > s.Life + Settle) { Drop(s); sheets.RemoveAt(i); continue; }
                    // Example with Life 8: the patch fades in over 0.15 s. At age 9.25, fout = 0.5
                    // and alpha = 0.75; it reaches 0 at 10.5 and is dropped after that.
                    float fin = Mathf.Clamp01(age / 0.15f), fout = Mathf.Clamp01((age - s.Life) / Settle);
                    s.Alpha = fin * (1f - fout * fout);
                    // Over the 2.5 s fade it sinks about 0.1 m, moving the object without draping
                    // it again.
                    if (fout > 0f) s.Go.transform.position += Vector3.down * (Time.deltaTime * 0.04f);
                    Tint(s, lit);
                    live++;
                }
                Alive = live;
            }
        }
    }
}
