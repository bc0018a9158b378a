/*
 * Draws a corruption wound along a zone's closed edge as runtime meshes that sit on the terrain: a
 * darkened ground band, a glowing seam, a rising curtain, and a barrier wall of veils and runes,
 * plus sparks and a flickering light per chunk. Layout samples the edge into evenly spaced points
 * with outward directions and groups them into fixed-size chunks. Update lays the edge out again
 * whenever the zone's version changes, builds a few chunks near the camera per check, and frees
 * far ones. Chunks replaced by a new layout are kept for a short grace period before they are
 * freed. Materials and textures are static and created once by EnsureMaterials or Warm, so every
 * rift shares them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    // The wound itself, drawn once along the edge. Three shapes over one shared edge profile:
    //   1. Scorch  - the corrupted ground: a wide darkened band (vertex colours, no texture),
    //   2. Crack   - a jagged seam, bright along the middle, brightest of all,
    //   3. Curtain - glowing fog standing ON the seam, its top fading to nothing.
    // Behind them stands the barrier wall: two scrolling fog veils and a layer of runes.
    // Every piece is skinned onto the ground (ZoneSystem/WorldGenerator height + chunk-root offset)
    // so it follows terrain wherever the edge runs.
    //
    // Split by distance: the edge is laid out for the whole circle, chunks build as you walk to their
    // part and are freed again behind you, so a long wound costs little until you are standing by it.
    //
    // Time-based uv scrolling and tinting run once a frame on the shared materials, so every rift and
    // every chunk moves together.
    public class CorruptRift : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Start runs, or the component disables itself; its Shape and
        /// Version are read on every layout.
        /// </summary>
        public CorruptZone Zone;
        int builtVersion = -1;
        CorruptZones.Shape Shape;
        /// <summary>
        /// Target spacing between edge points in world units; it also advances the texture
        /// coordinate along the edge and sets the light's height.
        /// </summary>
        const float Step = 1.2f;
        /// <summary>
        /// Points per chunk; the point count is rounded to a multiple of this so chunks divide the
        /// edge exactly.
        /// </summary>
        const int PerChunk = 20;
        /// <summary>
        /// Flat distances from a chunk's middle to the camera; the gap between building and
        /// dropping stops a chunk near one threshold from being rebuilt and freed over and over.
        /// </summary>
        const float BuildRange = 260, DropRange = 330, LightRange = 55;
        /// <summary>
        /// Half-width of the scorched band, half-width of the crack, and base height of the
        /// curtain.
        /// </summary>
        const float Scorch = 2.2f, Core = 0.55f, Curtain = 3.6f;
        /// <summary>
        /// Height of the barrier wall, and the world distance over which its texture repeats once.
        /// </summary>
        const float Wall = 16f, WallTile = 14f;

        /// <summary>
        /// Created lazily and shared by every instance; the veil and rune materials stay null if
        /// the barrier picture cannot be loaded.
        /// </summary>
        static Material scorchMat, coreMat, curtainMat, sparkMat, veilMat, veilMat2, runeMat;

        /// <summary>
        /// Parallel arrays of equal length: an edge point and its horizontal outward unit
        /// direction.
        /// </summary>
        Vector3[] pts, outward;
        Chunk[] chunks;
        // ex-chunks waiting out their grace period, and when they may go.
        readonly List<GameObject> stale = new List<GameObject>();
        /// <summary>
        /// One deadline covers every stale object, so a second layout within the grace period
        /// pushes the deadline back for all of them.
        /// </summary>
        float staleUntil;

        void Start()
        {
            if (Zone == null) { enabled = false; return; }
            Layout();
        }

        /// <summary>
        /// Example: a perimeter of 600 gives 600/1.2/20 = 25 chunks and 500 points; a perimeter of
        /// 10 rounds up to 20 points and is lifted to the 60 minimum. Both values are multiples of
        /// PerChunk, so the chunks always cover every point exactly.
        /// </summary>
        void Layout()
        {
            Shape = Zone.Shape;
            builtVersion = Zone.Version;
            // Old chunk objects move to the stale list instead of being freed, so the old wound
            // stays visible while new chunks build.
            if (chunks != null)
                foreach (var c in chunks)
                    if (c?.Go != null) stale.Add(c.Go);
            staleUntil = Time.time + 2f;
            float len = 0f;
            Vector3 prev = Shape.Edge(0);
            // The perimeter is estimated from 256 chords of the edge.
            for (int s = 1; s <= 256; s++) { Vector3 p = Shape.Edge((float)s * Mathf.PI * 2f / 256); len += Vector3.Distance(prev, p); prev = p; }
            int n = Mathf.Max(60, Mathf.CeilToInt(len / Step / PerChunk) * PerChunk);
            pts = new Vector3[n];
            outward = new Vector3[n];
            // Points are spaced evenly in the edge's angle parameter, so spacing equals Step only
            // on average, and never exceeds it on average because n is rounded up.
            for (int i = 0; i < n; i++) pts[i] = Shape.Edge(i * Mathf.PI * 2f / n);
            for (int i = 0; i < n; i++)
            {
                // Central difference of the neighbours, wrapping at both ends of the closed loop
                // and flattened to the horizontal.
                Vector3 d = pts[(i + 1) % n] - pts[(i - 1 + n) % n];
                d.y = 0;
                // Turns the tangent a quarter turn about Y, then flips it if it points toward the
                // centre; a zero tangent gives a zero direction.
                outward[i] = new Vector3(d.z, 0, -d.x).normalized;
                if (Vector3.Dot(outward[i], pts[i] - Shape.Center) < 0) outward[i] = -outward[i];
            }
            chunks = new Chunk[n / PerChunk];
            for (int c = 0; c < chunks.Length; c++)
                chunks[c] = new Chunk { From = c * PerChunk, Mid = pts[c * PerChunk + PerChunk / 2], Phase = Random.value * 10f };
        }

        void OnDestroy()
        {
            // The materials are static and shared across every rift, so only the chunk objects go.
            if (chunks != null)
                foreach (var c in chunks) if (c?.Go != null) Free(c.Go);
            foreach (var s in stale) if (s != null) Free(s);
        }

        void Update()
        {
            // Guards against Update running before any layout exists.
            if (chunks == null) return;
            // Shape is checked here because Layout reads it without a null check.
            if (Zone != null && Zone.Version != builtVersion && Zone.Shape != null) Layout();
            if (stale.Count > 0 && Time.time >= staleUntil)
            {
                foreach (var s in stale) if (s != null) Free(s);
                stale.Clear();
            }
            // Once a FRAME, not per instance: the materials are shared by every rift.
            Animate();
            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 p = cam.transform.position;
            // Proximity is checked every 0.5 s, or every 0.2 s while stale chunks wait, so that
            // replacements appear before the old ones are freed.
            if (Time.time >= nextCheck)
            {
                nextCheck = Time.time + (stale.Count > 0 ? 0.2f : 0.5f);
                int built = 0;
                foreach (var c in chunks)
                {
                    // Distance is measured on the XZ plane, so height differences never affect
                    // building.
                    float d = Flat(c.Mid, p);
                    bool near = d < BuildRange, gone = d > DropRange;
                    if (c.Go == null && near)
                    {
                        // Builds are capped per check: 3 normally and 8 while replacing. A
                        // throwing build still counts against the cap, and because Build assigns
                        // c.Go early, such a chunk keeps its object until it is dropped by
                        // distance.
                        if (built < (stale.Count > 0 ? 8 : 3)) { try { Build(c); } catch (System.Exception e) { LogOnce.Say("corrupt-rift-build", "[Corruption] rift: " + e, true); } built++; }
                    }
                    else if (c.Go != null && gone) { Free(c.Go); c.Go = null; c.Light = null; }
                    // Lights are switched on and off only on check passes, but their intensity
                    // changes every frame below.
                    if (c.Light != null) c.Light.enabled = d < LightRange;
                }
            }
            // Intensity swings between about 0.85 and 2.35 around 1.6, using two sine terms offset
            // by each chunk's phase.
            foreach (var c in chunks)
                if (c.Light != null && c.Light.enabled)
                    c.Light.intensity = 1.6f + 0.5f * Mathf.Sin(Time.time * 3.1f + c.Phase) + 0.25f * Mathf.Sin(Time.time * 7.7f + c.Phase * 2);
        }

        /// <summary>
        /// Starts at zero, so the first Update that finds a camera runs a check at once.
        /// </summary>
        float nextCheck;

        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

        // Destroys a chunk object together with the runtime meshes built for it.
        static void Free(GameObject go)
        {
            // Includes inactive children. Each Part call made its own mesh, which Destroy on the
            // object would not free; this also frees the crack mesh the sparks emit from.
            foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null) Destroy(f.sharedMesh);
            Destroy(go);
        }

        /// <summary>
        /// Static, so when several rifts exist, the first rift to update in a frame animates the
        /// shared materials and the others skip.
        /// </summary>
        static int animatedFrame = -1;
        // Crack, curtain, veils and runes, frame-stamped.
        static void Animate()
        {
            // Nothing is animated until EnsureMaterials has created coreMat.
            if (animatedFrame == Time.frameCount || coreMat == null) return;
            animatedFrame = Time.frameCount;
            float t = Time.time;
            // A breathing light, not a strobe.
            float pulse = 0.82f + 0.18f * Mathf.Sin(t * 1.7f);
            coreMat.mainTextureOffset = new Vector2(0f, t * 0.05f);
            Tint(coreMat, new Color(0.95f, 0.13f, 0.07f, 1f) * pulse);
            curtainMat.mainTextureOffset = new Vector2(t * 0.02f, -t * 0.35f);
            Tint(curtainMat, new Color(0.75f, 0.07f, 0.04f, 0.9f) * (0.75f + 0.25f * Mathf.Sin(t * 1.1f + 1f)));

            // The veils follow the ambient light, so the wall dims at night without going black.
            Color amb = RenderSettings.ambientLight;
            // Weighted luminance of the ambient colour, with weights 0.3, 0.59 and 0.11. Black
            // ambient gives 0.35, clamped up to 0.4; ambient grey at 0.5 gives 1.15, clamped to 1.
            float lum = Mathf.Clamp(0.35f + (amb.r * 0.3f + amb.g * 0.59f + amb.b * 0.11f) * 1.6f, 0.4f, 1f);
            if (veilMat != null && veilMat.HasProperty("_Color")) veilMat.SetColor("_Color", new Color(lum, lum, lum, 1f));
            // The second veil keeps the 0.25 alpha that Barrier gave it, and only its brightness
            // follows the light.
            if (veilMat2 != null && veilMat2.HasProperty("_Color")) veilMat2.SetColor("_Color", new Color(lum, lum, lum, 0.25f));
            if (veilMat != null) veilMat.mainTextureOffset = new Vector2(t * 0.012f, t * 0.006f);
            // The second veil starts at a different offset and scrolls the opposite way along X,
            // so its pattern never lines up with the first.
            if (veilMat2 != null) veilMat2.mainTextureOffset = new Vector2(0.37f - t * 0.009f, 0.14f + t * 0.008f);
            if (runeMat != null)
            {
                runeMat.mainTextureOffset = new Vector2(-t * 0.008f, t * 0.004f);
                Tint(runeMat, new Color(1f, 0.22f, 0.12f, 1f) * (0.55f + 0.2f * Mathf.Sin(t * 1.35f)));
            }
        }

        // Ground height at p; dry is false where the ground lies under water.
        float Ground(Vector3 p, out bool dry)
        {
            // Falls back to a water level of 30 when no ZoneSystem exists.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            float h;
            // Falls back to the world generator's height, and finally to the point's own Y.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGroundHeight(p, out h))
                h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : p.y;
            // Ground up to 0.2 below the water surface still counts as dry.
            dry = h > water - 0.2f;
            return h;
        }

        void Build(Chunk c)
        {
            EnsureMaterials();
            // Returns before any object exists, so the chunk stays unbuilt and is tried again on
            // the next check.
            if (coreMat == null) return;
            int n = pts.Length;
            // 21 points per chunk: the last point is the next chunk's first, so neighbouring
            // meshes meet with no gap, and the modulo wraps the final chunk back onto point 0.
            const int Span = PerChunk + 1;
            // Mid is projected to the ground and becomes the object's position, and every vertex
            // is stored relative to it.
            Vector3 origin = c.Mid;
            bool dummy;
            origin.y = Ground(c.Mid, out dummy);
            var go = new GameObject("PT_CorruptRift");
            go.transform.position = origin;
            c.Go = go;

            // Five rows run across the band. Their alpha is 0 at both outer rows, so the dark band
            // fades into the ground on each side.
            float[] across = { -Scorch, -Scorch * 0.4f, 0f, Scorch * 0.4f, Scorch };
            float[] shade = { 0f, 0.82f, 0.92f, 0.82f, 0f };
            var scorchV = new List<Vector3>();
            var scorchC = new List<Color>();
            var scorchT = new List<int>();
            var crackV = new List<Vector3>();
            var crackUv = new List<Vector2>();
            var crackT = new List<int>();
            var glowV = new List<Vector3>();
            var glowUv = new List<Vector2>();
            var glowC = new List<Color>();
            var glowT = new List<int>();
            var wallV = new List<Vector3>();
            var wallUv = new List<Vector2>();
            var wallC = new List<Color>();
            var wallT = new List<int>();
            // Wall rows start 1 below the ground, so the bottom edge sits under the terrain, and
            // rise to Wall. Their alpha goes 1, 1, 0.6, 0, so the top fades out.
            float[] rise = { -1f, 2f, 8.8f, Wall };
            float[] fade = { 1f, 1f, 0.6f, 0f };
            var dry = new bool[Span];
            // The texture coordinate continues from the chunk's first point index, so the value at
            // a shared end point matches in both chunks and textures stay seamless.
            float along = c.From * Step;

            for (int s = 0; s < Span; s++)
            {
                int idx = (c.From + s) % n;
                Vector3 at = pts[idx];
                Vector3 o = outward[idx];
                float floor = Ground(at, out dry[s]);
                for (int k = 0; k < across.Length; k++)
                {
                    Vector3 q = at + o * across[k];
                    float h = Ground(q, out dummy);
                    // Small lifts keep the layers off the terrain, with the crack's 0.09 above the
                    // scorch's 0.06.
                    scorchV.Add(new Vector3(q.x, h + 0.06f, q.z) - origin);
                    scorchC.Add(new Color(0.07f, 0.005f, 0.005f, shade[k]));
                }
                // Perlin noise in 0 to 1 shifts the seam by up to ±0.45 along the outward
                // direction. It is sampled by the global point index, so neighbouring chunks agree
                // at their shared point.
                float wobble = (Mathf.PerlinNoise((c.From + s) * 0.21f, 3.7f) - 0.5f) * 0.9f;
                Vector3 seam = at + o * wobble;
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector3 q = seam + o * (Core * side);
                    float h = Ground(q, out dummy);
                    crackV.Add(new Vector3(q.x, h + 0.09f, q.z) - origin);
                    // U runs 0 on the inner side and 1 on the outer side; V repeats the crack
                    // texture every 4 world units along the edge.
                    crackUv.Add(new Vector2(side < 0 ? 0f : 1f, along / 4f));
                }
                for (int k = 0; k < rise.Length; k++)
                {
                    // The wall stands straight up from the edge point's own ground height instead
                    // of following the terrain across.
                    wallV.Add(new Vector3(at.x, floor + rise[k], at.z) - origin);
                    wallUv.Add(new Vector2(along / WallTile, rise[k] / WallTile));
                    wallC.Add(new Color(1f, 1f, 1f, fade[k]));
                }
                float seamH = Ground(seam, out dummy);
                glowV.Add(new Vector3(seam.x, seamH + 0.05f, seam.z) - origin);
                glowUv.Add(new Vector2(along / 6f, 0f));
                glowC.Add(Color.white);
                // The curtain top sits 2.7 to 4.5 above the seam, because Curtain is scaled by
                // 0.75 to 1.25 from noise.
                glowV.Add(new Vector3(seam.x, seamH + Curtain * (0.75f + 0.5f * Mathf.PerlinNoise((c.From + s) * 0.13f, 9.1f)), seam.z) - origin);
                glowUv.Add(new Vector2(along / 6f, 1f));
                // A white bottom and a clear top make the curtain fade to nothing as it rises.
                glowC.Add(Color.clear);
                along += Step;
            }

            // Only segments with at least one end above water get faces.
            for (int s = 0; s < Span - 1; s++)
            {
                if (!dry[s] && !dry[s + 1]) continue;
                for (int k = 0; k < across.Length - 1; k++)
                {
                    // Vertices are stored point by point, with five per point. For example, s=1
                    // and k=2 give a0=7 and b0=12, a quad between neighbouring rows of consecutive
                    // points.
                    int a0 = s * across.Length + k;
                    int b0 = a0 + across.Length;
                    scorchT.AddRange(new[] { a0, b0, a0 + 1, a0 + 1, b0, b0 + 1 });
                }
                // Crack and glow both add two vertices per point, so they share this index layout.
                int p0 = s * 2;
                int p1 = p0 + 2;
                crackT.AddRange(new[] { p0, p1, p0 + 1, p0 + 1, p1, p1 + 1 });
                glowT.AddRange(new[] { p0, p1, p0 + 1, p0 + 1, p1, p1 + 1 });
                for (int k = 0; k < rise.Length - 1; k++)
                {
                    int a0 = s * rise.Length + k;
                    int b0 = a0 + rise.Length;
                    wallT.AddRange(new[] { a0, b0, a0 + 1, a0 + 1, b0, b0 + 1 });
                }
            }
            // A chunk that lies entirely under water keeps an empty object and still counts as
            // built.
            if (scorchT.Count == 0) return;

            Part(go, "Scorch", scorchV, null, scorchC, scorchT, scorchMat);
            // The crack mesh is kept as the spark emitter's shape.
            Mesh crack = Part(go, "Crack", crackV, crackUv, null, crackT, coreMat);
            Part(go, "Glow", glowV, glowUv, glowC, glowT, curtainMat);
            if (veilMat != null)
            {
                Part(go, "BarrierVeil", wallV, wallUv, wallC, wallT, veilMat);
                // Both veils read the same vertex lists, but each Part call builds its own Mesh.
                Part(go, "BarrierVeil2", wallV, wallUv, wallC, wallT, veilMat2);
                var runeC = new List<Color>(wallC.Count);
                // Rune colour and alpha both take the wall's fade value, so under the rune
                // material the runes dim toward the top along with the wall.
                foreach (var col in wallC) runeC.Add(new Color(col.a, col.a, col.a, col.a));
                Part(go, "BarrierRunes", wallV, wallUv, runeC, wallT, runeMat);
            }
            Sparks(go, crack);

            var lightGo = new GameObject("Light");
            lightGo.transform.SetParent(go.transform, false);
            lightGo.transform.localPosition = Vector3.up * Step;
            c.Light = lightGo.AddComponent<Light>();
            c.Light.type = LightType.Point;
            c.Light.color = new Color(1f, 0.12f, 0.06f);
            c.Light.range = 11f;
            c.Light.intensity = 1.6f;
            c.Light.shadows = LightShadows.None;
            // The light starts off; Update turns it on at the next check if the camera is within
            // LightRange.
            c.Light.enabled = false;
        }

        static Mesh Part(GameObject root, string name, List<Vector3> v, List<Vector2> uv, List<Color> col, List<int> tri, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            var mesh = new Mesh { name = "PT_CorruptRift_" + name };
            mesh.SetVertices(v);
            if (uv != null) mesh.SetUVs(0, uv);
            if (col != null) mesh.SetColors(col);
            // All triangles go into submesh 0, and bounds are recalculated because the vertices
            // were set directly.
            mesh.SetTriangles(tri, 0);
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return mesh;
        }

        static void Sparks(GameObject root, Mesh from)
        {
            var go = new GameObject("Sparks");
            go.transform.SetParent(root.transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its modules are configured, then
            // started with Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 3f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.13f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.25f, 0.1f), new Color(0.9f, 0.05f, 0.03f));
            // World simulation space keeps released sparks where they spawned, even if the chunk
            // object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;
            var emission = ps.emission;
            emission.rateOverTime = 14f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Mesh;
            shape.meshShapeType = ParticleSystemMeshShapeType.Triangle;
            shape.mesh = from;
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            vel.y = new ParticleSystem.MinMaxCurve(0.9f, 2.6f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Sparks fade in over the first 15% of their life and then fade out to the end.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = sparkMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            ps.Play();
        }

        static Shader Loaded(params string[] names) => GameShaders.Find(names);

        /// <summary>
        /// A _TintColor property takes the colour unchanged. A _Color property gets RGB doubled and
        /// clamped, so a pulse of 1 turns (0.95, 0.13, 0.07) into (1, 0.26, 0.14). The pulse also
        /// scales alpha.
        /// </summary>
        static void Tint(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_TintColor")) { m.SetColor("_TintColor", c); return; }
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", new Color(Mathf.Clamp01(c.r * 2f), Mathf.Clamp01(c.g * 2f), Mathf.Clamp01(c.b * 2f), Mathf.Clamp01(c.a)));
        }

        /// <summary>Builds the shared materials ahead of the first rift.</summary>
        public static void Warm() => EnsureMaterials();

        static void EnsureMaterials()
        {
            // coreMat marks completion; if no blend shader is found, nothing is assigned and every
            // later Build tries again.
            if (coreMat != null) return;
            Shader blend = Loaded("Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended");
            // The additive shader falls back to the blend one; the null check on blend comes
            // before add.name is read.
            Shader add = Loaded("Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)") ?? blend;
            if (blend == null)
            {
                LogOnce.Say("corrupt-rift-shader", "[Corruption] no shader for the rift", true);
                return;
            }
            Plugin.Log?.LogInfo("[Corruption] rift shaders: " + blend.name + " / " + add.name);
            // Render queues set the draw order: scorch, then the veils and runes, then crack,
            // curtain and sparks last.
            scorchMat = new Material(blend) { name = "PT_CorruptRift_Scorch", renderQueue = 3000 };
            coreMat = new Material(add) { name = "PT_CorruptRift_Crack", mainTexture = CrackTexture(), renderQueue = 3010 };
            curtainMat = new Material(add) { name = "PT_CorruptRift_Glow", mainTexture = CurtainTexture(), renderQueue = 3020 };
            sparkMat = new Material(add) { name = "PT_CorruptRift_Spark", mainTexture = DotTexture(), renderQueue = 3030 };
            Tint(sparkMat, new Color(0.5f, 0.5f, 0.5f, 0.5f));
            Barrier(blend, add);
            foreach (var m in new[] { scorchMat, coreMat, curtainMat, sparkMat, veilMat, veilMat2, runeMat })
                if (m != null) DontDestroyOnLoad(m);
        }

        // The barrier wall: a fog veil and a rune layer, both cut from one embedded picture.
        static void Barrier(Shader blend, Shader add)
        {
            Texture2D src = null;
            using (System.IO.Stream s = typeof(CorruptRift).Assembly.GetManifestResourceStream("PassiveTree.dome.runic-fog.png"))
            {
                if (s != null)
                {
                    var bytes = new byte[s.Length];
                    int read = 0, got;
                    while (read < bytes.Length && (got = s.Read(bytes, read, bytes.Length - read)) > 0) read += got;
                    src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // A failed decode destroys the 2x2 placeholder, and then no wall is built.
                    if (!PassiveTree.UI.UiKit.LoadPng(src, bytes, false)) { Destroy(src); src = null; }
                }
            }
            if (src == null)
            {
                Plugin.Log?.LogWarning("[Corruption] barrier picture missing - no wall");
                return;
            }
            Color32[] px = src.GetPixels32();
            var fog = new Color32[px.Length];
            var runes = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++)
            {
                Color32 c = px[i];
                float alpha = c.a / 255f;
                // A rune needs all channels bright (the darkest above about 0.84), channels close
                // together, and opacity. Pixel (250,250,250,255) gives a rune value near 1, while
                // (255,100,100) gives a spread of 0.61, which times 4.5 clamps grey to 0.
                float lo = Mathf.Min(c.r, Mathf.Min(c.g, c.b)) / 255f;
                float hi = Mathf.Max(c.r, Mathf.Max(c.g, c.b)) / 255f;
                float grey = 1f - Mathf.Clamp01((hi - lo) * 4.5f);
                float rune = Mathf.SmoothStep(0.84f, 0.975f, lo) * grey * alpha;
                // Mist grows with alpha and is scaled by brightness between 0.66 and 1; fog alpha
                // then stays between 0.12 and 0.38.
                float mist = Mathf.SmoothStep(0.04f, 0.88f, alpha) * (0.66f + hi * 0.34f);
                Color f = Color.Lerp(new Color(0.1f, 0.005f, 0.01f), new Color(0.62f, 0.05f, 0.04f), Mathf.Clamp01(mist * 0.9f));
                f.a = Mathf.Clamp01(0.12f + mist * 0.26f);
                fog[i] = f;
                runes[i] = new Color(rune, rune * 0.8f, rune * 0.7f, rune);
            }
            // Only the pixel arrays are needed after this point, so the decoded source is
            // destroyed.
            Destroy(src);
            veilMat = new Material(blend) { name = "PT_CorruptBarrier_Veil", mainTexture = Tex(px.Length, fog, "PT_CorruptBarrierVeil"), renderQueue = 3005 };
            // Copying veilMat carries over its fog texture; the copy is tiled at a smaller scale
            // and drawn just before the first veil.
            veilMat2 = new Material(veilMat) { name = "PT_CorruptBarrier_Veil2", renderQueue = 3004 };
            veilMat2.mainTextureScale = new Vector2(0.55f, 0.7f);
            if (veilMat2.HasProperty("_Color")) veilMat2.SetColor("_Color", new Color(1f, 1f, 1f, 0.25f));
            runeMat = new Material(add) { name = "PT_CorruptBarrier_Runes", mainTexture = Tex(px.Length, runes, "PT_CorruptBarrierRunes"), renderQueue = 3006 };
        }

        /// <summary>
        /// Rebuilds dimensions from the pixel count and expects a square picture: 1048576 pixels
        /// give 1024 by 1024.
        /// </summary>
        static Texture2D Tex(int count, Color32[] px, string name)
        {
            int w = Mathf.RoundToInt(Mathf.Sqrt(count));
            var tex = new Texture2D(w, count / w, TextureFormat.RGBA32, true) { name = name };
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 2;
            tex.SetPixels32(px);
            // Builds mipmaps and then marks the texture non-readable, which drops its CPU copy.
            tex.Apply(true, true);
            DontDestroyOnLoad(tex);
            return tex;
        }

        /// <summary>
        /// Each row gets its own centre and width from sums of sines over one full period, so the
        /// bright line wanders and the texture repeats seamlessly along V. Row 0 has its centre
        /// near 0.635.
        /// </summary>
        static Texture2D CrackTexture()
        {
            var tex = new Texture2D(64, 256, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "PT_CorruptCrack" };
            for (int y = 0; y < 256; y++)
            {
                float a = y / 256f * Mathf.PI * 2f;
                float center = 0.5f + 0.13f * Mathf.Sin(a * 3f + 0.7f) + 0.06f * Mathf.Sin(a * 7f + 2.1f) + 0.03f * Mathf.Sin(a * 13f);
                float width = 0.035f + 0.03f * (0.5f + 0.5f * Mathf.Sin(a * 5f + 1.3f)) + 0.015f * Mathf.Sin(a * 17f);
                for (int x = 0; x < 64; x++)
                {
                    float u = (x + 0.5f) / 64f;
                    float d = (u - center) / Mathf.Max(0.01f, width);
                    // A narrow hot core plus a broad halo at 0.35 strength; edge fades the last
                    // sixth on each side to 0, so the crack never touches its borders.
                    float hot = Mathf.Exp(-d * d * 1.6f);
                    float halo = Mathf.Exp(-d * d * 0.08f) * 0.35f;
                    float edge = Mathf.Clamp01(Mathf.Min(u, 1f - u) * 6f);
                    float v = Mathf.Clamp01(hot + halo) * edge;
                    // Red follows the full value, while green and blue follow only the core, so
                    // the centre runs toward white and the halo stays red.
                    tex.SetPixel(x, y, new Color(v, v * hot * 0.75f, v * hot * 0.55f, v));
                }
            }
            tex.Apply(true);
            DontDestroyOnLoad(tex);
            return tex;
        }

        static Texture2D CurtainTexture()
        {
            var tex = new Texture2D(64, 128, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, name = "PT_CorruptCurtain" };
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float a = x / 64f * Mathf.PI * 2f;
                    float v = y / 128f;
                    // Terms in X complete whole periods across the width, and terms in V complete
                    // two or three, so the curtain tiles in both directions.
                    float streak = 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(a * 5f + Mathf.Sin(v * Mathf.PI * 2f * 2f) * 1.5f)) * (0.5f + 0.5f * Mathf.Sin(a * 11f + 1.7f));
                    float wave = 0.65f + 0.35f * Mathf.Sin(v * Mathf.PI * 2f * 3f + a);
                    float g = Mathf.Clamp01(streak * wave);
                    tex.SetPixel(x, y, new Color(g, g * 0.5f, g * 0.4f, g));
                }
            }
            tex.Apply(true);
            DontDestroyOnLoad(tex);
            return tex;
        }

        static Texture2D DotTexture()
        {
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "PT_CorruptSpark" };
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float u = (x + 0.5f) / 32f * 2f - 1f;
                    float v = (y + 0.5f) / 32f * 2f - 1f;
                    // A Gaussian spot, about 1 at the centre and near 0 at the corners, where exp
                    // of -11.3 applies.
                    float e = Mathf.Exp(-(u * u + v * v) * 6f);
                    tex.SetPixel(x, y, new Color(e, e, e, e));
                }
            }
            tex.Apply();
            DontDestroyOnLoad(tex);
            return tex;
        }

        /// <summary>
        /// Go is null while the chunk is unbuilt, and Light is set and cleared along with it.
        /// </summary>
        sealed class Chunk
        {
            public int From;
            public Vector3 Mid;
            public GameObject Go;
            public Light Light;
            public float Phase;
        }
    }
}
