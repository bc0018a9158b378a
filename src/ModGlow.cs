using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public enum GlowKind { Effect, Area, Beacon, Warn }

/// <summary>
/// How the world's self-lit things (mod glow in particular) follow the day.
///
/// This reads the sky itself, once a frame: how dark it is now, how close the camera is, and what else
/// around us is already glowing.
/// </summary>
public static class ModGlow
{
    private const int MaxEmitters = 128;

    private static readonly Vector4[] readNow  = new Vector4[MaxEmitters];
    private static readonly Vector4[] writeNow = new Vector4[MaxEmitters];
    private static readonly float[]   readW    = new float[MaxEmitters];
    private static readonly float[]   writeW   = new float[MaxEmitters];
    private static int readCount;
    private static int writeCount;

    private static int frame = -1;
    private static float darkness;
    private static float nightKeep = 0.22f, farKeep = 0.30f;
    private static float nearM = 12f, farM = 60f;
    private static float areaFloor = 0.35f, warnFloor = 0.55f;
    private static float crowdCap = 1.8f, crowdFloor = 0.30f;
    private static Vector3 camera;
    private static bool hasCamera;

    private static readonly ParticleSystem.Particle[] live = new ParticleSystem.Particle[256];
    private static readonly Dictionary<int, bool> emissive = new Dictionary<int, bool>();
    private static readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private static readonly int IdColor = Shader.PropertyToID("_Color");

    /// <summary>How dark the world is right now: 0 in day, 1 at night or where the light is gone.</summary>
    public static float Darkness { get { Tick(); return darkness; } }

    private static float Knob(string id, float fallback, float lo, float hi)
    {
        return Tunables.Find(id) == null ? fallback : Mathf.Clamp(Tunables.Of(id), lo, hi);
    }

    private static void Tick()
    {
        int now = Time.frameCount;
        if (now == frame) return;

        // Last frame's records become the ones read this frame.
        frame = now;
        // Double buffer: Crowd reads only the records frozen here, so the order of calls within a
        // frame never changes the result. Without this swap, early callers would see a smaller
        // crowd than later ones.
        System.Array.Copy(writeNow, readNow, writeCount);
        System.Array.Copy(writeW,   readW,   writeCount);
        readCount  = writeCount;
        writeCount = 0;

        nightKeep = Knob("modfx.night-keep", 0.22f, 0.02f, 1f);
        farKeep   = Knob("modfx.far-keep", 0.30f, 0f, 1f);
        nearM     = Knob("modfx.near", 12f, 0f, 200f);
        // farM is kept at least 1 above nearM, so the InverseLerp in Of always has a span to work
        // with.
        farM      = Mathf.Max(nearM + 1f, Knob("modfx.far", 60f, 1f, 500f));
        areaFloor = Knob("modfx.area-floor", 0.35f, 0f, 1f);
        warnFloor = Knob("modfx.warn-floor", 0.55f, 0f, 1f);
        crowdCap   = Knob("modfx.crowd-cap", 1.8f, 1f, 16f);
        crowdFloor = Knob("modfx.crowd-floor", 0.30f, 0f, 1f);

        Camera cam = Utils.GetMainCamera();
        hasCamera = cam != null;
        if (hasCamera) camera = cam.transform.position;

        darkness = ReadDarkness();
    }

    private static float Lum(Color c) { return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b; }

    /// <summary>
    /// Night, as the player sees it: the later of the day cycle and a sky gone dark by its sun and
    /// ambient light alone.
    /// </summary>
    private static float ReadDarkness()
    {
        EnvMan env = EnvMan.instance;
        float night = 0f;

        if (env != null)
        {
            // The sine peaks at day fraction 0.5 and bottoms out at 0 and 1. Night eases from 0 at
            // a sine of 0.25 to 1 at a sine of -0.10.
            float day = Mathf.Sin((env.GetDayFraction() - 0.25f) * Mathf.PI * 2f);
            night = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-0.10f, 0.25f, day));
        }

        Light sun = env != null && env.m_dirLight != null ? env.m_dirLight : RenderSettings.sun;
        float sky = sun != null && sun.isActiveAndEnabled ? sun.intensity * Lum(sun.color) : 0f;
        // The sky is fully lit at 1.1 combined light and fully dark at 0.4 or below. For example,
        // a combined light of 0.75 gives 0.5.
        float sealed_ = 1f - Mathf.Clamp01((sky + Lum(RenderSettings.ambientLight) - 0.4f) / 0.7f);

        // The darker of the two readings wins, so a sky that is dark by light alone counts as
        // night even at midday.
        return Mathf.Max(night, sealed_);
    }

    /// <summary>
    /// How bright something should be <b>right now</b>: 1 while it is needed, dropping with the day, fading
    /// the further off it is, and pulled back where a stack of them would flatten the night out.
    /// </summary>
    /// <param name="weight">0 to judge a source without adding it to the crowd.</param>
    public static float Of(Vector3 at, GlowKind kind, float radius = 1f, float weight = 1f)
    {
        Tick();

        // At full darkness, g is nightKeep (0.22 by default). Because its knob's lower bound is
        // 0.02, darkness alone never takes g to zero.
        float g = Mathf.Lerp(1f, nightKeep, darkness);

        // Beacons skip the distance fade, but the night dimming and the crowd still apply to them.
        if (kind != GlowKind.Beacon && hasCamera)
        {
            // Distance is measured to the source's edge, not its centre. Inside the radius it
            // counts as 0.
            float dist = Mathf.Max(0f, Vector3.Distance(camera, at) - radius);
            g *= Mathf.Lerp(1f, farKeep,
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(nearM, farM, dist)));
        }

        // With weight 0, the source is neither dimmed by the crowd nor recorded in it.
        if (weight > 0f)
        {
            g *= Crowd(at, radius);

            // Past 128 records in a frame, further sources are still judged but no longer added to
            // next frame's crowd.
            if (writeCount < MaxEmitters)
            {
                writeNow[writeCount] = new Vector4(at.x, at.y, at.z, radius);
                writeW[writeCount] = weight;
                writeCount++;
            }
        }

        // The kind's floor applies after every factor, so Warn and Area sources never drop below
        // warnFloor and areaFloor. For example, a g of 0.1 on an Area source gives 0.35.
        return Mathf.Clamp01(Mathf.Max(kind == GlowKind.Warn ? warnFloor : kind == GlowKind.Area ? areaFloor : 0f, g));
    }

    /// <summary>
    /// How much other glows crowd the same spot, judged from last frame's records: 1 where alone,
    /// stepping down once several stand close, never below the floor. Each record counts by its weight.
    /// </summary>
    private static float Crowd(Vector3 at, float radius)
    {
        float sum = 0f;
        for (int i = 0; i < readCount; i++)
        {
            Vector4 e = readNow[i];
            float dx = e.x - at.x, dy = e.y - at.y, dz = e.z - at.z;
            float reach = radius + e.w;
            float d2 = dx * dx + dy * dy + dz * dz;
            if (d2 >= reach * reach) continue;
            // Each record counts by its weight, scaled down linearly from its full weight when the
            // centres meet to nothing where the two radii just touch.
            sum += readW[i] * (1f - Mathf.Sqrt(d2) / Mathf.Max(0.01f, reach));
        }
        // Example: with crowdCap 1.8, a weighted sum of 3.6 gives 0.5. A sum of 9 would give 0.2,
        // which is raised to crowdFloor 0.30.
        return sum <= crowdCap ? 1f : Mathf.Max(crowdFloor, crowdCap / sum);
    }

    /// <summary>
    /// How opaque a drawn thing should be: the square root of its light, so it fades more gently than
    /// its colour does.
    /// </summary>
    public static float Opacity(float g) { return Mathf.Sqrt(Mathf.Clamp01(g)); }

    /// <summary>A colour scaled by light, keeping the opacity it was authored with - for surfaces.</summary>
    public static Color Dim(Color c, float g) { return new Color(c.r * g, c.g * g, c.b * g, c.a); }

    /// <summary>
    /// A colour scaled by light, its opacity following - for things that draw brightness themselves.
    /// </summary>
    public static Color Blend(Color c, float g) { return new Color(c.r * g, c.g * g, c.b * g, c.a * Opacity(g)); }

    /// <summary>
    /// Recolours every <b>live</b> mote of a system, and the spawn colour for the ones not yet born: a
    /// looping effect keeps a colour sampled at its start, so tinting the module alone only colours
    /// whatever spawns after it.
    /// </summary>
    public static void Recolour(ParticleSystem ps, Color baseColour, float g)
    {
        if (ps == null) return;

        ParticleSystem.MainModule m = ps.main;
        Color c = Blend(baseColour, g);
        m.startColor = c;

        // The live buffer holds 256 particles, so at most 256 are read and recoloured per call.
        int live_ = ps.GetParticles(live);
        if (live_ == 0) return;

        // Live particles store a Color32, so the colour is quantised to 8 bits per channel.
        Color32 c32 = c;
        for (int i = 0; i < live_; i++) live[i].startColor = c32;
        ps.SetParticles(live, live_);
    }

    /// <summary>
    /// Scales down, once at birth, whatever an object born in the world will glow with: its particle
    /// modules, its lights, its lines, its trails and the colour of its self-lit meshes.
    /// Nothing is changed where the glow is still at full strength.
    /// </summary>
    public static void Tone(GameObject born, Vector3 at, GlowKind kind, float radius = 1.5f)
    {
        if (born == null || Env.Headless) return;

        // Weight 0 keeps the objects spawned at birth out of the crowd records.
        float g = Of(at, kind, radius, weight: 0f);
        // Near-full strength skips the work. This also keeps an unchanged object's colours exactly
        // as authored.
        if (g >= 0.995f) return;

        foreach (ParticleSystem ps in born.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Only particles drawn with a self-lit shader are dimmed.
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            if (r == null || !Emits(r.sharedMaterial)) continue;

            ParticleSystem.MainModule m = ps.main;
            m.startColor = Scaled(m.startColor, g);
        }

        // Lights take Dim, not Blend, so their alpha is left as authored.
        foreach (Light l in born.GetComponentsInChildren<Light>(true))
            l.color = Dim(l.color, g);

        foreach (LineRenderer lr in born.GetComponentsInChildren<LineRenderer>(true))
        {
            lr.startColor = Blend(lr.startColor, g);
            lr.endColor = Blend(lr.endColor, g);
        }

        foreach (TrailRenderer t in born.GetComponentsInChildren<TrailRenderer>(true))
        {
            t.startColor = Blend(t.startColor, g);
            t.endColor = Blend(t.endColor, g);
        }

        foreach (MeshRenderer mr in born.GetComponentsInChildren<MeshRenderer>(true))
        {
            Material m = mr.sharedMaterial;
            if (!Emits(m) || !m.HasProperty(IdColor)) continue;

            // The existing property block is read first so that other overrides on the renderer
            // survive. Clear afterwards leaves the shared block empty for the next renderer.
            mr.GetPropertyBlock(block);
            // The colour always comes from the shared material, so each call works from the
            // authored colour rather than a previously dimmed one.
            block.SetColor(IdColor, Blend(m.GetColor(IdColor), g));
            mr.SetPropertyBlock(block);
            block.Clear();
        }
    }

    /// <summary>Whether a surface really lights itself: a shader that takes the scene's light is left untouched.</summary>
    private static bool Emits(Material m)
    {
        if (m == null || m.shader == null) return false;

        // Results are cached per shader instance, so each shader's name is checked once.
        int id = m.shader.GetInstanceID();
        bool emits;
        if (emissive.TryGetValue(id, out emits)) return emits;

        string name = m.shader.name;
        // Names containing "Unlit" always count as self-lit. Otherwise, names containing "Lit" or
        // "Surface" take the scene's light.
        bool lit = name.IndexOf("Unlit", System.StringComparison.OrdinalIgnoreCase) < 0
                   && (name.IndexOf("Lit", System.StringComparison.OrdinalIgnoreCase) >= 0
                       || name.IndexOf("Surface", System.StringComparison.OrdinalIgnoreCase) >= 0);
        return emissive[id] = !lit;
    }

    private static ParticleSystem.MinMaxGradient Scaled(ParticleSystem.MinMaxGradient c, float g)
    {
        // A struct copy, so the cases assign back.
        switch (c.mode)
        {
            case ParticleSystemGradientMode.Color:
                c.color = Blend(c.color, g);
                break;

            case ParticleSystemGradientMode.TwoColors:
                c.colorMin = Blend(c.colorMin, g);
                c.colorMax = Blend(c.colorMax, g);
                break;

            case ParticleSystemGradientMode.Gradient:
            case ParticleSystemGradientMode.RandomColor:
                c.gradient = Scaled(c.gradient, g);
                break;

            case ParticleSystemGradientMode.TwoGradients:
                c.gradientMin = Scaled(c.gradientMin, g);
                c.gradientMax = Scaled(c.gradientMax, g);
                break;
        }

        return c;
    }

    private static Gradient Scaled(Gradient src, float g)
    {
        // A missing gradient passes through as null.
        if (src == null) return null;

        // Unity returns copies of the key arrays, so editing them leaves src untouched until a new
        // gradient is built.
        GradientColorKey[] colours = src.colorKeys;
        GradientAlphaKey[] alphas  = src.alphaKeys;
        for (int i = 0; i < colours.Length; i++) colours[i].color = Dim(colours[i].color, g);

        // As in Blend: the keys' colours dim and their opacity follows.
        float o = Opacity(g);
        for (int i = 0; i < alphas.Length; i++) alphas[i].alpha *= o;

        Gradient dst = new Gradient { mode = src.mode };
        dst.SetKeys(colours, alphas);
        return dst;
    }
}
