/*
 * Shows vanilla effect prefabs in altered form. Picture builds an inert copy of a prefab on a
 * hidden, inactive shelf, with most behaviours, joints, colliders and rigidbodies removed, and
 * hands it out from the next frame. Play spawns either such a copy or the live prefab through
 * Fx.Local. Recolour, Drop, Dim, Cut, Thin and Scale then change a spawned instance in place.
 * RingMaterial copies a ring-textured particle material from vanilla effects once, and Arc uses it
 * to draw a sector mesh that fills as a fraction grows. All caches are static, and pictures are
 * forgotten when the ZNetScene changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Helpers for showing Valheim's own effects: inert preview copies, recolouring, dimming,
/// trimming, scaling, and ring markers.
/// </summary>
public static class VanillaLook
{
    /// <summary>
    /// Copies keyed by requested name; a null value records a name that could not be resolved or
    /// copied.
    /// </summary>
    private static readonly Dictionary<string, GameObject> pictures = new Dictionary<string, GameObject>();
    /// <summary>
    /// The frame from which a fresh copy may be handed out; the entry is removed once the copy has
    /// been prewarmed.
    /// </summary>
    private static readonly Dictionary<string, int> readyAt = new Dictionary<string, int>();

    // An inert copy of an effect prefab, kept on a hidden shelf: a name asked for the first time
    // comes back null, and its copy is prewarmed and handed out from the next frame on.
    public static GameObject Picture(string name)
    {
        // A different ZNetScene means the cached copies belong to another scene, so the map is
        // cleared and rebuilt from the new scene's prefabs.
        if (builtIn != ZNetScene.instance)
        {
            foreach (GameObject old in pictures.Values)
                if (old != null)
                    Object.Destroy(old);
            pictures.Clear();
            builtIn = ZNetScene.instance;
        }
        // A stored null is reused only while no ZNetScene exists; when one exists, the name is
        // resolved and copied again.
        if (pictures.TryGetValue(name, out GameObject held) && (held != null || ZNetScene.instance == null))
        {
            if (held == null || !readyAt.TryGetValue(name, out int slot))
                return held;
            // Object.Destroy takes effect at the end of the frame, so the stripped components are
            // gone only from the next frame. Until then null is returned, and callers such as Play
            // move on to their next name.
            if (Time.frameCount < slot)
                return null;
            readyAt.Remove(name);
            // Prewarm runs only once per copy, on the first call that hands it out.
            Fx.Prewarm(new[] { held });
            return held;
        }
        GameObject source = WaveFx.Resolve(name), picture = null;
        if (source != null)
        {
            // The shelf is inactive and survives scene loads, so copies parented to it never run
            // their components while they sit there.
            if (shelf == null)
            {
                GameObject stage = new GameObject("PT_VanillaLookShelf");
                stage.SetActive(false);
                Object.DontDestroyOnLoad(stage);
                shelf = stage.transform;
            }
            // The flag is raised only around Instantiate and stripping, and the finally block
            // resets it even on failure.
            ZNetView.m_forceDisableInit = true;
            try
            {
                picture = Object.Instantiate(source, shelf);
                picture.name = source.name;
                // Every behaviour not named in keep is removed, as are joints, colliders and
                // rigidbodies, so the copy cannot act on the world.
                foreach (MonoBehaviour part in picture.GetComponentsInChildren<MonoBehaviour>(true))
                    if (part != null && !keep.Contains(part.GetType().Name))
                        Object.Destroy(part);
                foreach (Joint joint in picture.GetComponentsInChildren<Joint>(true))
                    Object.Destroy(joint);
                foreach (Collider part in picture.GetComponentsInChildren<Collider>(true))
                    Object.Destroy(part);
                foreach (Rigidbody part in picture.GetComponentsInChildren<Rigidbody>(true))
                    Object.Destroy(part);
            }
            catch (System.Exception error)
            {
                // A failed copy is destroyed and stored as null; while a ZNetScene exists, it is
                // retried on the next call.
                LogOnce.Say("[VanillaLook]", $"picture {name}: {error.Message}", true);
                if (picture != null)
                    Object.Destroy(picture);
                picture = null;
            }
            finally { ZNetView.m_forceDisableInit = false; }
        }
        pictures[name] = picture;
        // Even a freshly built copy is returned only from the next frame.
        readyAt[name] = Time.frameCount + 1;
        return null;
    }

    /// <summary>
    /// Tries names in order and spawns the first that yields a source. With picture set, a name
    /// seen for the first time yields null and is skipped, so an early call may fall back to a
    /// later name or return null.
    /// </summary>
    public static GameObject Play(string[] names, Vector3 at, Quaternion rot, bool picture, Transform parent = null)
    {
        foreach (string candidate in names)
        {
            GameObject source = picture ? Picture(candidate) : WaveFx.Resolve(candidate);
            if (source == null)
                continue;
            GameObject root = Fx.Local(source, at, rot, parent);
            // Picture copies are switched on explicitly after spawning.
            if (root != null && picture)
                root.SetActive(true);
            return root;
        }
        return null;
    }

    // ------------------------------------------------------------------ recolouring ---

    /// <summary>Keep the effect's own luminance and replace only its hue.</summary>
    private static Color Hue(Color was, Color c)
    {
        // c is rescaled so its brightest channel equals the old colour's brightest channel, and
        // the old alpha is kept. Example: was (0.2, 0.4, 0.1) and c (1, 0.5, 0) give level 0.4 and
        // result (0.4, 0.2, 0). The 0.001 floor keeps a black c from dividing by zero and yields
        // black.
        float max = Mathf.Max(0.001f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
        float level = Mathf.Max(was.r, Mathf.Max(was.g, was.b));
        return new Color(c.r / max * level, c.g / max * level, c.b / max * level, was.a);
    }

    private static Gradient Hue(Gradient g, Color c)
    {
        if (g == null)
            return null;
        GradientColorKey[] keys = g.colorKeys;
        for (int i = 0; i < keys.Length; i++)
            keys[i].color = Hue(keys[i].color, c);
        // The recoloured keys go into a new gradient that keeps the source's alpha keys and blend
        // mode.
        Gradient painted = new Gradient { mode = g.mode };
        painted.SetKeys(keys, g.alphaKeys);
        return painted;
    }

    private static ParticleSystem.MinMaxGradient Hue(ParticleSystem.MinMaxGradient m, Color c)
    {
        // Each mode recolours only the colours it uses. RandomColor samples from its gradient, so
        // that gradient is recoloured and the mode is set again after construction; any other mode
        // comes back unchanged.
        switch (m.mode)
        {
            case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Hue(m.color, c));
            case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Hue(m.colorMin, c), Hue(m.colorMax, c));
            case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Hue(m.gradient, c));
            case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Hue(m.gradientMin, c), Hue(m.gradientMax, c));
            case ParticleSystemGradientMode.RandomColor: return new ParticleSystem.MinMaxGradient(Hue(m.gradient, c)) { mode = ParticleSystemGradientMode.RandomColor };
        }
        return m;
    }

    /// <summary>
    /// Give a gradient-mapped shader a 64-pixel ramp in the chosen colour, cached per colour, on every
    /// texture property whose name says gradient or ramp; _MainTex, bump and noise maps stay.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, Texture2D> ramps =
        new System.Collections.Generic.Dictionary<int, Texture2D>();

    private static void Ramp(Material m, Color c)
    {
        Shader shader = m.shader;
        // Only shaders whose name contains Gradient, in any case, are touched.
        if (shader == null || shader.name.IndexOf("Gradient", System.StringComparison.OrdinalIgnoreCase) < 0)
            return;
        // The cache key packs the three 8-bit channels, so (1, 0, 0) gives 0xFF0000. Colours that
        // round to the same bytes share one ramp, and alpha is ignored.
        int id = Mathf.RoundToInt(c.r * 255f) << 16 | Mathf.RoundToInt(c.g * 255f) << 8 | Mathf.RoundToInt(c.b * 255f);
        // A cached texture that Unity has destroyed compares equal to null and is rebuilt.
        if (!ramps.TryGetValue(id, out Texture2D ramp) || ramp == null)
        {
            ramp = new Texture2D(64, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, name = "PT_Ramp"
            };
            // The tint is normalised so its brightest channel is 1, which makes the ramp
            // independent of c's brightness.
            float max = Mathf.Max(0.001f, Mathf.Max(c.r, Mathf.Max(c.g, c.b)));
            Color tint = new Color(c.r / max, c.g / max, c.b / max, 1f);
            // With t running from 0 to 1, colour rises linearly to full tint at t 0.8 (about pixel
            // 50), then blends toward white, reaching 70% at the end. Alpha reaches 1 at t about
            // 0.67 (pixel 42).
            for (int i = 0; i < 64; i++)
            {
                float t = i / 63f;
                Color x = tint * Mathf.Clamp01(t * 1.25f);
                x = Color.Lerp(x, Color.white, Mathf.SmoothStep(0.8f, 1f, t) * 0.7f);
                x.a = Mathf.Clamp01(t * 1.5f);
                ramp.SetPixel(i, 0, x);
            }
            // Apply with makeNoLongerReadable true uploads the pixels and drops the readable CPU
            // copy, so the cached ramp cannot be edited afterwards.
            ramp.Apply(false, true);
            ramps[id] = ramp;
        }
        // Only texture properties whose names contain Grad or Ramp get the ramp; _MainTex and
        // names containing Bump or Noise are skipped first.
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture)
                continue;
            string name = shader.GetPropertyName(i);
            if (name == "_MainTex" || name.IndexOf("Bump", System.StringComparison.Ordinal) >= 0
                || name.IndexOf("Noise", System.StringComparison.Ordinal) >= 0)
                continue;
            if (name.IndexOf("Grad", System.StringComparison.OrdinalIgnoreCase) < 0
                && name.IndexOf("Ramp", System.StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            m.SetTexture(name, ramp);
        }
    }

    /// <summary>
    /// Material colour properties that are recoloured wherever a material has them.
    /// </summary>
    private static readonly string[] colourProps = { "_TintColor", "_Color", "_BaseColor", "_EmissionColor" };

    /// <summary>
    /// Added by Recolour. It destroys the per-instance materials along with the object.
    /// </summary>
    private sealed class MaterialOwner : UnityEngine.MonoBehaviour
    {
        public readonly List<Material> owned = new List<Material>();
        private void OnDestroy()
        {
            foreach (Material m in owned)
                if (m != null)
                    UnityEngine.Object.Destroy(m);
        }
    }

    /// <summary>
    /// Added by Cut. It waits until the emit time, acts once, and removes the whole object after
    /// the tail.
    /// </summary>
    private sealed class Cutter : UnityEngine.MonoBehaviour
    {
        private float at, tail;
        private bool done;
        /// <summary>
        /// The tail is floored at 0.05 seconds and a negative emit counts as zero; calling Begin
        /// again restarts the timer.
        /// </summary>
        public void Begin(float emit, float t) { at = UnityEngine.Time.time + UnityEngine.Mathf.Max(0f, emit); tail = UnityEngine.Mathf.Max(0.05f, t); done = false; }
        private void Update()
        {
            if (done || UnityEngine.Time.time < at)
                return;
            done = true;
            foreach (UnityEngine.ParticleSystem system in GetComponentsInChildren<UnityEngine.ParticleSystem>(true))
            {
                system.Stop(false, UnityEngine.ParticleSystemStopBehavior.StopEmitting);
                int count = system.particleCount;
                if (count <= 0)
                    continue;
                UnityEngine.ParticleSystem.Particle[] particles = new UnityEngine.ParticleSystem.Particle[count];
                // GetParticles reports how many it copied, and that count is used from here on.
                count = system.GetParticles(particles);
                for (int i = 0; i < count; i++)
                    if (particles[i].remainingLifetime > tail)
                    {
                        // The start lifetime shrinks by the amount cut, so each particle's age
                        // stays the same. Example: start 4, remaining 3 and tail 0.5 give start
                        // 1.5 and remaining 0.5, still 1 second old.
                        particles[i].startLifetime = UnityEngine.Mathf.Max(tail, particles[i].startLifetime - (particles[i].remainingLifetime - tail));
                        particles[i].remainingLifetime = tail;
                    }
                system.SetParticles(particles, count);
            }
            foreach (UnityEngine.Light light in GetComponentsInChildren<UnityEngine.Light>(true))
                light.enabled = false;
            // The object outlives the last shortened particle by 0.1 seconds.
            UnityEngine.Object.Destroy(gameObject, tail + 0.1f);
        }
    }

    /// <summary>Recolour an effect: its particle systems' colour modules, its trail and line
    /// renderers' gradients, its materials' colour properties and ramps, and its lights.</summary>
    public static void Recolour(GameObject go, Color c, float gain = 1f)
    {
        if (go == null) return;
        if (gain != 1f)
            c = new Color(c.r * gain, c.g * gain, c.b * gain, c.a);
        // Module structs are handles into the particle system, so assigning through them changes
        // the system; disabled modules are left alone.
        foreach (ParticleSystem particles in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particles.main;
            main.startColor = Hue(main.startColor, c);
            ParticleSystem.ColorOverLifetimeModule over = particles.colorOverLifetime;
            if (over.enabled)
                over.color = Hue(over.color, c);
            ParticleSystem.ColorBySpeedModule speed = particles.colorBySpeed;
            if (speed.enabled)
                speed.color = Hue(speed.color, c);
            ParticleSystem.TrailModule trail = particles.trails;
            if (trail.enabled)
                trail.colorOverLifetime = Hue(trail.colorOverLifetime, c);
            ParticleSystem.CustomDataModule data = particles.customData;
            if (data.enabled)
                foreach (ParticleSystemCustomData stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                    if (data.GetMode(stream) == ParticleSystemCustomDataMode.Color)
                        data.SetColor(stream, Hue(data.GetColor(stream), c));
        }
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is TrailRenderer trail)
                trail.colorGradient = Hue(trail.colorGradient, c);
            else if (renderer is LineRenderer line)
                line.colorGradient = Hue(line.colorGradient, c);
            else
            {
                // Trail and line renderers are recoloured through their gradients. Other renderers
                // get per-instance materials from renderer.materials, which are edited and
                // assigned back.
                Material[] materials = renderer.materials;
                MaterialOwner owner = go.GetComponent<MaterialOwner>() ?? go.AddComponent<MaterialOwner>();
                foreach (Material m in materials)
                    if (m != null)
                    {
                        if (!owner.owned.Contains(m))
                            owner.owned.Add(m);
                        Ramp(m, c);
                        foreach (string prop in colourProps)
                            if (m.HasProperty(prop)) m.SetColor(prop, Hue(m.GetColor(prop), c));
                    }
                renderer.materials = materials;
            }
        }
        // Lights keep their brightness and take the new hue.
        foreach (Light light in go.GetComponentsInChildren<Light>(true))
            light.color = Hue(light.color, c);
    }

    /// <summary>Switch off the particle systems whose material name contains one of the given
    /// parts, leaving the rest of the same effect in place.</summary>
    public static void Drop(GameObject go, string[] parts)
    {
        if (go == null || parts == null)
            return;
        foreach (ParticleSystemRenderer renderer in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            Material material = renderer.sharedMaterial;
            if (material == null)
                continue;
            foreach (string part in parts)
            {
                // Matching is case-insensitive on the shared material's name. The first matching
                // part disables the renderer, and for a particle system also its emission and live
                // particles, then checking moves to the next renderer.
                if (material.name.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                renderer.enabled = false;
                ParticleSystem particles = renderer.GetComponent<ParticleSystem>();
                if (particles == null)
                    break;
                ParticleSystem.EmissionModule emission = particles.emission;
                emission.enabled = false;
                particles.Clear(false);
                break;
            }
        }
    }

    /// <summary>Scale an effect's lights' intensity and range by one multiplier; near zero
    /// switches them off.</summary>
    public static void Dim(GameObject go, float k)
    {
        if (go == null) return;
        foreach (Light light in go.GetComponentsInChildren<Light>(true))
        {
            // Intensity scales by k, while range only scales between half and full. Example: k 0.5
            // halves intensity and multiplies range by 0.75. Lerp clamps k, so above 1 the range
            // stays as it is, and at 0.01 or below the light is also disabled.
            light.intensity *= k;
            light.range *= Mathf.Lerp(0.5f, 1f, k);
            if (k <= 0.01f)
                light.enabled = false;
        }
    }

    /// <summary>
    /// Stop an effect's emitters after `emit` seconds, shorten the particles left to `tail`
    /// seconds, switch off its lights and destroy it afterwards.
    /// </summary>
    public static void Cut(GameObject go, float emit, float tail)
    {
        // Reuses a Cutter already on the object, so a second call reschedules instead of adding
        // another.
        if (go != null)
            (go.GetComponent<Cutter>() ?? go.AddComponent<Cutter>()).Begin(emit, tail);
    }

    /// <summary>Thin an effect's emission the way WaveFx does.</summary>
    public static void Thin(GameObject go, float count, float life)
    {
        if (go != null)
            WaveFx.Thin(go, count, life);
    }

    /// <summary>Grow an effect by k: the root's scale, with every particle system following the
    /// hierarchy's scale.</summary>
    public static void Scale(GameObject go, float k)
    {
        // A k of about 1 is skipped; otherwise the root scale is multiplied, so repeated calls
        // compound.
        if (go == null || Mathf.Approximately(k, 1f))
            return;
        go.transform.localScale *= k;
        foreach (ParticleSystem system in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = system.main;
            // Hierarchy scaling makes particles follow the transform scale set above.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
    }

    private static Material ringMat;

    /// <summary>A copy of the first ring-textured particle material among a few vanilla effects,
    /// with its emission switched off.</summary>
    public static Material RingMaterial()
    {
        // A found material is cached for good; a miss returns null and searches again on the next
        // call.
        if (ringMat != null)
            return ringMat;
        foreach (string name in new[] { "fx_StaffShield_Hit", "fx_StaffShield_Break", "vfx_StaffShield", "fx_perfectdodge", "fx_Adrenaline1" })
        {
            GameObject fx = WaveFx.Resolve(name);
            if (fx == null)
                continue;
            foreach (ParticleSystemRenderer renderer in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material m = renderer.sharedMaterial;
                // Only materials whose main texture name contains ring count, checked in the
                // listed prefab order.
                Texture texture = m != null && m.HasProperty("_MainTex") ? m.mainTexture : null;
                if (texture == null || texture.name.IndexOf("ring", System.StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // A copy is made so that turning off emission leaves the vanilla effects' material
                // unchanged.
                ringMat = new Material(m) { name = "PT_VanillaRing" };
                if (ringMat.HasProperty("_EmissionColor"))
                    ringMat.SetColor("_EmissionColor", Color.black);
                ringMat.DisableKeyword("_EMISSION");
                return ringMat;
            }
        }
        return null;
    }

    /// <summary>A filled disc sector on the ring material: a fan on a rim of up to 64 segments
    /// that grows with the fraction given to Fill, rebuilt only when that fraction changes.</summary>
    public sealed class Arc : MonoBehaviour
    {
        private UnityEngine.Mesh mesh;
        private MeshRenderer mr;
        private Material mat;
        private float shown = -1f;
        public float Radius = 1f;

        /// <summary>
        /// Returns null when no ring material exists. Each arc gets its own mesh and material copy,
        /// so Paint tints only this arc and OnDestroy can free both.
        /// </summary>
        public static Arc Make(Transform parent, float radius, Color colour)
        {
            Material source = RingMaterial();
            if (source == null)
                return null;
            GameObject go = new GameObject("PT_VanillaArc");
            go.transform.SetParent(parent, false);
            Arc arc = go.AddComponent<Arc>();
            arc.mesh = new UnityEngine.Mesh { name = "PT_VanillaArc" };
            arc.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = arc.mesh;
            arc.mr = go.AddComponent<MeshRenderer>();
            arc.mat = new Material(source);
            arc.mr.sharedMaterial = arc.mat;
            arc.mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            arc.mr.receiveShadows = false;
            arc.Radius = radius;
            arc.Paint(colour);
            return arc;
        }

        public void Paint(Color c)
        {
            if (mat == null)
                return;
            foreach (string prop in new[] { "_TintColor", "_Color" })
                if (mat.HasProperty(prop)) mat.SetColor(prop, c);
        }

        public void Fill(float k)
        {
            k = Mathf.Clamp01(k);
            // Changes below 0.004 are ignored; shown starts at -1, so the first call always
            // builds.
            if (Mathf.Abs(k - shown) < 0.004f)
                return;
            shown = k;
            // The segment count follows the fraction, with at least 2. Example: k 0.5 gives n 32,
            // 34 vertices (the centre plus 33 rim points over half a turn, in steps of pi/32) and
            // 192 indices. k 0 gives two segments all at angle 0, a flat sector with no area.
            int n = Mathf.Max(2, Mathf.CeilToInt(64f * k));
            Vector3[] v = new Vector3[n + 2];
            Vector2[] uv = new Vector2[n + 2];
            Color[] col = new Color[n + 2];
            int[] tri = new int[n * 6];
            v[0] = Vector3.zero;
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i <= n; i++)
            {
                // Angles run from +z toward +x in the XZ plane, and UVs map the rim onto the
                // texture's inscribed circle.
                float a = Mathf.PI * 2f * k * i / n;
                Vector3 d = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                v[i + 1] = d * Radius;
                uv[i + 1] = new Vector2(0.5f + d.x * 0.5f, 0.5f + d.z * 0.5f);
            }
            for (int i = 0; i < col.Length; i++)
                col[i] = Color.white;
            for (int i = 0; i < n; i++)
            {
                // Each segment is written twice with opposite winding, so the fan shows from both
                // sides.
                tri[i * 6] = 0; tri[i * 6 + 1] = i + 1; tri[i * 6 + 2] = i + 2;
                tri[i * 6 + 3] = 0; tri[i * 6 + 4] = i + 2; tri[i * 6 + 5] = i + 1;
            }
            mesh.Clear();
            mesh.vertices = v;
            mesh.uv = uv;
            mesh.colors = col;
            mesh.triangles = tri;
            mesh.RecalculateBounds();
        }

        private void OnDestroy()
        {
            if (mesh != null)
                Destroy(mesh);
            if (mat != null)
                Destroy(mat);
        }
    }

    // The components a picture copy keeps: sound, lifetime, lights, fading, camera shake and billboarding.
    private static readonly HashSet<string> keep = new HashSet<string>
    {
        nameof(ZSFX), nameof(TimedDestruction), nameof(LightFlicker), nameof(LightLod),
        nameof(EffectFade), nameof(CamShaker), nameof(Billboard),
    };

    /// <summary>
    /// Created on the first successful resolve in Picture and kept across scene loads.
    /// </summary>
    private static Transform shelf;
    /// <summary>
    /// The ZNetScene the cached pictures were copied from.
    /// </summary>
    private static ZNetScene builtIn;
}
