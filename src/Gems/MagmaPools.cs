/*
 * Spawns a short-lived cluster of lava puddles on the ground by copying the mesh and materials of
 * the donor prefab's largest skinned body. Ready caches that mesh, its posed bounds and the donor
 * colours once per ZNetScene instance. Lay seeds its own random generator from the impact point,
 * picks 4 to 7 puddle sizes and spots, builds each puddle with Build, and hands them to a Patch
 * component on a new root object. Patch then animates growth, cooling, sinking, a point light and
 * splashes every frame, and destroys the root when the lifetime ends. All puddles share the cached
 * mesh and materials, and every re-tint goes through one shared property block.
 */
using UnityEngine;

namespace PassiveTree.Gems
{
    // Floor lava: puddles spreading outward until they meet, dimming as they cool.
    // Each one is a copy of BlobLava's own surface, so it shines the way that
    // pool does.
    internal static class MagmaPools
    {
        /// <summary>
        /// Per-puddle state: T is the wrapper that takes scale and position, R its renderer, At the
        /// ground point, Up the surface normal, Full the wrapper scale at full size, H the lift
        /// height; Delay is the wait in seconds before it grows and Phase offsets its wobble.
        /// </summary>
        internal sealed class Puddle
        {
            public Transform T;
            public MeshRenderer R;
            public Vector3 At, Up, Full;
            public float H;
            public float Delay, Phase;
        }

        private const string Donor = "BlobLava";
        private static readonly string[] Pops = { "fx_lavasplash_small", "fx_lavasplash_medium" };
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int groundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");

        private static Mesh mesh;
        private static Material[] mats;
        private static Color[] glow, tint;
        private static Matrix4x4 shape;
        private static Vector3 boxCentre, boxSize;
        /// <summary>
        /// The scene the cache was built for; when ZNetScene.instance changes, Ready rebuilds
        /// everything.
        /// </summary>
        private static ZNetScene builtFor;

        // Puddles darken in place: re-tinting a pool should not mint a new
        // material, so the per renderer colours are set through a property block.
        private static MaterialPropertyBlock block;

        /// <summary>
        /// Both are overwritten by every Lay call; LastSpread is the largest centre-to-centre
        /// distance divided by the radius, with the radius floored at 0.1.
        /// </summary>
        public static int LastCount;
        public static float LastSpread;

        private static bool Ready()
        {
            if (mesh != null && builtFor == ZNetScene.instance) return true;
            // Clearing the mesh first means any early return below leaves the cache unready, so
            // the next call tries again.
            mesh = null;

            GameObject donor = WaveFx.Resolve(Donor);
            if (donor == null) return false;

            SkinnedMeshRenderer body = null;
            // Inactive children count too, and the renderer with the most vertices wins.
            foreach (var skin in donor.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (skin.sharedMesh != null && (body == null || skin.sharedMesh.vertexCount > body.sharedMesh.vertexCount))
                    body = skin;
            if (body == null)
            {
                LogOnce.Say("[MagmaPools]", "no body on " + Donor, true);
                return false;
            }

            // The body's own space, placed in the donor's, so the scale and the
            // lift it was given still hold.
            shape = donor.transform.worldToLocalMatrix * body.transform.localToWorldMatrix;

            // Bounds of the posed body, to the same real metres.
            Bounds b = body.sharedMesh.bounds;
            Bounds box = default;
            // The bits of i pick the sign on each axis (i = 5, binary 101, gives +x, -y, +z), and
            // all eight corners go through shape, because a rotated body's bounds are not the
            // transformed bounds.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 w = shape.MultiplyPoint3x4(corner);
                if (i == 0) box = new Bounds(w, Vector3.zero); else box.Encapsulate(w);
            }
            boxCentre = box.center;
            // Floored at 0.001 so the divisions in Build never divide by zero on a flat axis.
            boxSize = Vector3.Max(box.size, Vector3.one * 0.001f);

            mats = body.sharedMaterials;
            glow = new Color[mats.Length];
            tint = new Color[mats.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = mats[i];
                // Missing properties fall back to black glow and white tint, so Heat's scaling
                // then adds no glow and leaves the tint unshaded.
                glow[i] = m != null && m.HasProperty(EmissionId) ? m.GetColor(EmissionId) : Color.black;
                tint[i] = m != null && m.HasProperty(ColorId) ? m.GetColor(ColorId) : Color.white;
            }

            mesh = body.sharedMesh;
            builtFor = ZNetScene.instance;
            return true;
        }

        internal static void Prewarm()
        {
            Ready();
            // Only the first splash that resolves is prewarmed.
            foreach (string pop in Pops)
            {
                GameObject effect = WaveFx.Resolve(pop);
                if (effect != null) { Fx.Prewarm(new[] { effect }); break; }
            }
        }

        private static uint seed;

        private static float Rnd()
        {
            // A multiply-add step that wraps modulo 2^32 through uint overflow; the top 24 bits
            // divided by 2^24 give a value in [0, 1).
            seed = seed * 1664525u + 1013904223u;
            return (seed >> 8) / 16777216f;
        }

        private static float Rnd(float a, float b) { return a + (b - a) * Rnd(); }

        public static void Lay(Vector3 at, float radius, float seconds)
        {
            if (!Ready()) return;
            // A zero or negative lifetime becomes 3 seconds.
            if (seconds <= 0f) seconds = 3f;

            // Seeded by where the lava lands, so the layout is identical on every
            // client and nothing goes over the wire.
            seed = (uint)(Mathf.RoundToInt(at.x * 4f) * 73856093 ^ Mathf.RoundToInt(at.z * 4f) * 19349663
                ^ Mathf.RoundToInt(at.y * 4f) * 83492791) | 1u;
            // Three values are drawn and dropped, so the first value used is not the hashed seed
            // itself.
            for (int i = 0; i < 3; i++) Rnd();

            // Example: radius 4 gives 6.6, rounded to 7; radius 1 gives 3.3, rounded to 3 and
            // raised to the minimum of 4.
            int n = Mathf.Clamp(Mathf.RoundToInt(2.2f + radius * 1.1f), 4, 7);

            var root = new GameObject("PT_MagmaGround");
            root.transform.position = at;
            var patch = root.AddComponent<Patch>();
            // Init must run before Add, since Add writes into the array Init creates.
            patch.Init(n, at, radius, seconds);

            var sizes = new float[n];
            var spots = new Vector2[n];
            float spread = 0f;

            for (int i = 0; i < n; i++)
            {
                // One big pool close in, then a loose ring that is meant to join
                // up, so what lands covers the ground rather than dotting it.
                float across = i == 0 ? Mathf.Clamp(radius * 0.85f, 1f, 3.6f)
                                      : Mathf.Clamp(radius * 0.5f * Rnd(0.75f, 1.2f), 0.6f, 2.4f);

                Vector2 spot = Vector2.zero;
                float best = float.MinValue;
                // Up to twelve tries; gap is the smallest distance to an earlier spot minus 0.42
                // of the two sizes summed. The try with the largest gap is kept, and the first
                // non-negative gap ends the search. For the first pool there are no earlier spots,
                // so its first try is kept.
                for (int tries = 0; tries < 12; tries++)
                {
                    float a = Rnd() * Mathf.PI * 2f;
                    // Ring pools land between 0.3 radius and the larger of 0.35 radius and radius
                    // minus 0.35 across, and the square root pushes them outward. Example: radius
                    // 3, across 1.5 gives 0.9 to 2.475.
                    float m = i == 0 ? Rnd() * radius * 0.2f
                                     : Mathf.Lerp(radius * 0.3f, Mathf.Max(radius * 0.35f, radius - across * 0.35f), Mathf.Sqrt(Rnd()));
                    Vector2 c = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * m;
                    float gap = float.MaxValue;
                    for (int j = 0; j < i; j++) gap = Mathf.Min(gap, (c - spots[j]).magnitude - (across + sizes[j]) * 0.42f);
                    if (gap > best) { best = gap; spot = c; }
                    if (gap >= 0f) break;
                }
                sizes[i] = across;
                spots[i] = spot;
                for (int j = 0; j < i; j++) spread = Mathf.Max(spread, (spot - spots[j]).magnitude);

                // Arguments evaluate left to right, so the order of Rnd calls fixes the layout;
                // any added call shifts every later value. Ring pools wait 0.08 + 0.07·i plus up
                // to 0.06 seconds, so i = 3 starts between 0.29 and 0.35 s.
                patch.Add(i, Build(root.transform, at + new Vector3(spot.x, 0f, spot.y), across, across * Rnd(0.7f, 0.95f), Rnd() * 360f), i == 0 ? 0f : 0.08f + 0.07f * i + Rnd() * 0.06f, Rnd() * 6.28f);
            }

            LastCount = n;
            LastSpread = spread / Mathf.Max(0.1f, radius);
        }

        private static Puddle Build(Transform root, Vector3 p, float across, float along, float turn)
        {
            // Stand it on the floor under it, and on the slope of it, so a pool
            // that lands on a ramp or a step lies along it instead of poking
            // through.
            var normal = Vector3.up;
            // Example: across 1.5 gives a lift of 0.15.
            float lift = Mathf.Clamp(across * 0.1f, 0.1f, 0.22f);
            // The ray starts 1.5 above and reaches 4 down; a hit counts only if it is less than
            // 0.6 above the point, and its normal is taken only when not steeper than y = 0.6.
            if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out var hit, 4f, groundMask, QueryTriggerInteraction.Ignore) && hit.point.y < p.y + 0.6f)
            {
                p.y = hit.point.y;
                if (hit.normal.y > 0.6f) normal = hit.normal;
            }
            // Otherwise the ground is looked up below the point.
            else if (Floor.Ground(p, out float floor, 2f, 8f))
                p.y = floor;

            var wrap = new GameObject("PT_MagmaPuddle");
            wrap.transform.SetParent(root, true);
            // The yaw is applied first in the puddle's own space, then the whole puddle is tilted
            // onto the normal.
            wrap.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, turn, 0f);

            var lava = new GameObject("lava");
            lava.transform.SetParent(wrap.transform, false);
            // Reproduces the donor pose through shape, shifted by the box centre so the posed body
            // sits centred on the wrapper and scaling grows it about that centre.
            lava.transform.localPosition = (Vector3)shape.GetColumn(3) - boxCentre;
            lava.transform.localRotation = shape.rotation;
            lava.transform.localScale = shape.lossyScale;
            lava.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = lava.AddComponent<MeshRenderer>();
            rend.sharedMaterials = mats;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = true;
            // Hidden until Update sees its delay pass.
            rend.enabled = false;

            // Full divides the wanted size by the posed box size, so at scale factor 1 a puddle
            // measures across by lift by along metres. Example: across 2 on a box 4 wide gives
            // Full.x = 0.5.
            return new Puddle { T = wrap.transform, R = rend, At = p, Up = normal,
                Full = new Vector3(across / boxSize.x, lift / boxSize.y, along / boxSize.z), H = lift };
        }

        private sealed class Patch : MonoBehaviour
        {
            Puddle[] all;
            float born, life, cool, sink, nextPop;
            Light lamp;
            Vector3 at;
            float radius;

            const float Grow = 0.4f;

            public void Init(int n, Vector3 p, float r, float seconds)
            {
                all = new Puddle[n];
                born = Time.time;
                life = seconds;
                at = p;
                radius = r;
                // Example: seconds 3 gives cool 0.8 (0.9 capped) and sink 0.5 (0.6 capped).
                cool = Mathf.Min(0.8f, seconds * 0.3f);
                sink = Mathf.Min(0.5f, seconds * 0.2f);
                nextPop = born + 0.25f;

                var glow = new GameObject("glow");
                glow.transform.SetParent(transform, false);
                // The light hangs 0.8 above the centre, reaches 2r + 1, and starts dark.
                glow.transform.position = p + Vector3.up * 0.8f;
                lamp = glow.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = new Color(1f, 0.42f, 0.12f);
                lamp.range = r * 2f + 1f;
                lamp.intensity = 0f;
                lamp.shadows = LightShadows.None;
            }

            public void Add(int i, Puddle p, float delay, float phase)
            {
                p.Delay = delay;
                p.Phase = phase;
                all[i] = p;
                // Zero inputs clamp to a 0.001 scale, so a puddle starts almost flat.
                Place(p, 0f, 0f, 0f);
            }

            // The wrapper carries the size: g scales the footprint, rise the
            // height, and sunk lowers it into the floor along its own up.
            static void Place(Puddle p, float g, float rise, float sunk)
            {
                float k = Mathf.Max(0.001f, g), e = Mathf.Max(0.001f, rise);
                p.T.localScale = new Vector3(p.Full.x * k, p.Full.y * e, p.Full.z * k);
                // Raised by 0.3 of H along its normal, then lowered by sunk.
                p.T.position = p.At + p.Up * (p.H * 0.3f - sunk);
            }

            void Update()
            {
                float t = Time.time - born;
                if (t >= life) { Destroy(gameObject); return; }

                // Two things happen at once, and they are independent: the lava
                // darkens with time, and the puddles sink into the floor at the end.
                float cooled = Mathf.Clamp01((t - (life - cool)) / cool);
                float sank = Mathf.Clamp01((t - (life - sink)) / sink);

                // Brightness of the newest pour: bright for the first moment so
                // the eye reads a fresh burn, then settling before the cooling
                // has started.
                float fresh = Mathf.Clamp01(1f - (t - 0.15f) / 0.6f);
                // fresh stays 1 until 0.15 s and reaches 0 at 0.75 s; cooled·(2 − cooled) eases
                // out, so cooled 0.5 with fresh 0 gives a heat of 0.1875.
                float heat = Mathf.Lerp(0.6f + 0.35f * fresh, 0.05f, cooled * (2f - cooled));

                for (int i = 0; i < all.Length; i++)
                {
                    var p = all[i];
                    if (p == null) continue;
                    // Growth progress over Grow seconds once the delay has passed.
                    float px = Mathf.Clamp01((t - p.Delay) / Grow);
                    if (px <= 0f) continue;
                    if (!p.R.enabled) p.R.enabled = true;

                    // out-back easing, with a slow wobble on top.
                    float u = px - 1f;
                    // g is 0 at px = 0 and 1 at px = 1, overshooting on the way: px = 0.8 gives
                    // about 1.03. The wobble is ±3%, and sinking takes off up to 15%.
                    float g = 1f + 2.2f * u * u * u + 1.2f * u * u;
                    g *= 1f + 0.03f * Mathf.Sin(Time.time * 1.7f + p.Phase) - 0.15f * sank;

                    // Full height is reached at px = 0.625, halves while sinking, and the sink
                    // depth reaches 1.3 H.
                    Place(p, g,
                        Mathf.Clamp01(px * 1.6f) * (1f - 0.5f * sank),
                        sank * p.H * 1.3f);
                }

                // Re-tints only after heat moves more than 0.01; lastHeat starts at −1, so the
                // first frame always tints. The shade falls from 1 to 0.3.
                if (Mathf.Abs(heat - lastHeat) > 0.01f) { lastHeat = heat; Heat(heat, Mathf.Lerp(1f, 0.3f, cooled)); }

                float fade = Mathf.Clamp01(t / 0.3f);
                // Fades in over 0.3 s, follows heat, and flickers by ±8%.
                lamp.intensity = 2.4f * fade * Mathf.Clamp01(heat * 1.4f) * (1f + 0.08f * Mathf.Sin(Time.time * 9f));

                // Splashes stop once cooling begins; their timing and spots use Unity's Random
                // rather than Rnd, so they are not part of the shared layout.
                if (Time.time >= nextPop && t < life - cool)
                {
                    nextPop = Time.time + Random.Range(0.3f, 0.65f);
                    Pop(t);
                }
            }

            private float lastHeat = -1f;

            // The brightness is applied through a property block rather than
            // through the material, so turning the surface down costs no
            // material of its own.  Every colour set is a donor colour scaled.
            void Heat(float heat, float shade)
            {
                // One static block serves every Patch; reading each renderer's block per material
                // slot before setting keeps its other values.
                block ??= new MaterialPropertyBlock();
                for (int i = 0; i < all.Length; i++)
                {
                    var p = all[i];
                    if (p == null || p.R == null) continue;
                    for (int j = 0; j < mats.Length; j++)
                    {
                        p.R.GetPropertyBlock(block, j);
                        block.SetColor(EmissionId, glow[j] * heat);
                        Color c = tint[j];
                        // Alpha is left as the donor's.
                        block.SetColor(ColorId, new Color(c.r * shade, c.g * shade, c.b * shade, c.a));
                        p.R.SetPropertyBlock(block, j);
                    }
                }
            }

            void Pop(float t)
            {
                // A random grown puddle, and a random spot on it turned into a
                // world position through that puddle's own scale and orientation.
                int k = Random.Range(0, all.Length);
                var p = all[k];
                // A pick that has not finished growing skips this splash, while nextPop has
                // already moved on.
                if (p == null || t < p.Delay + Grow) return;
                Vector2 on = Random.insideUnitCircle * 0.35f;
                // Full times boxSize gives the puddle's full across and along in metres, so the
                // spot lies within 0.35 of that size, whatever the current growth.
                Vector3 where = p.At + p.T.rotation * new Vector3(on.x * p.Full.x * boxSize.x, 0f, on.y * p.Full.z * boxSize.z);
                GameObject spark = VanillaLook.Play(Pops, where, Quaternion.identity, false, null);
                if (spark == null) return;
                VanillaLook.Scale(spark, Random.Range(0.45f, 0.75f));
                VanillaLook.Dim(spark, 0f); VanillaLook.Cut(spark, 0.35f, 0.8f);
            }
        }
    }
}
