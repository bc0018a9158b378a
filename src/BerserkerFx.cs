/*
 * Plays the Berserker's one-shot cues and keeps its lasting effects: an aura on players, a wound
 * on marked enemies and a glint for a ready twin strike. Play shows a cue locally and sends the
 * same arguments as a routed RPC. The handler ignores messages from this peer's own id and passes
 * the rest to Show. Show checks camera distance and a per-cue repeat window, draws a procedural
 * layer for the cue, then spawns the first prefab that resolves for each recipe step. Aura bits
 * live in `own` and on the player's ZDO, and Local, called each frame, attaches AuraView
 * components and refreshes wounds and glints on throttled timers. Harmony postfixes reset this
 * static state on ZNet.Awake and re-register on Game.Start and on local spawn.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace PassiveTree;

/// <summary>
/// The Berserker's effects: one-shot cues played locally and broadcast to
/// everyone else, an aura on any player advertising Blood or Frenzy, a
/// wound on marked enemies, and a glint on the hand and target of a ready
/// twin strike.
/// </summary>
public static class BerserkerFx
{
    /// <summary>
    /// Diagnostic counters that are only ever incremented. Shown counts cues that passed every gate
    /// in Show. Received counts remote messages before Show's gates, so it can exceed what was
    /// drawn. AurasDrawn counts AuraView components added, and Markers counts wounds created.
    /// </summary>
    public static int Shown;
    public static int Received;
    public static int AurasDrawn;
    public static int Markers;

    /// <summary>
    /// The same name is used to register and to invoke, so every peer must share it for cues to
    /// cross the network.
    /// </summary>
    const string Rpc = "PT_BerserkerFx";

    /// <summary>
    /// Cues travel as their int value, so peers need the same order. Count is a sentinel that sizes
    /// lastAt and lastPos and bounds Show's range check. New cues belong before it.
    /// </summary>
    public enum Cue
    {
        BloodFull,
        Unbowed,
        Taste,
        FrenzyStart,
        FrenzyEnd,
        Memory,
        Covenant,
        Rend,
        Breach,
        Temper,
        TwinBite,
        RageRise,
        RageFull,
        Count,
    }

    // --------------------------------------------------- what each one does

    static Step S(float scale, float volume, Color? tint, params string[] names)
        => new Step { Names = names, Scale = scale, Volume = volume, Tint = tint };

    // ------------------------------------------------------------ send it

    public static void Play(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f)
    {
        // Shows the cue here first, so the caster sees it even with no network. Register runs
        // before the invoke, so this peer's handler exists before anything arrives.
        Show(cue, at, dir, size);
        Register();
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, (int)cue, at, dir, size);
    }

    /// <summary>The rage bar rising, or reaching full.</summary>
    public static void RageRise(Player p, bool full)
    {
        if (p == null) return;
        // Placed 0.2 above the player's centre and aimed up. `full` selects RageFull over
        // RageRise.
        Play(full ? Cue.RageFull : Cue.RageRise, p.GetCenterPoint() + Vector3.up * 0.2f, Vector3.up, 1f);
    }

    static void Register()
    {
        // Registers at most once per ZRoutedRpc instance. It remembers which instance it used, so
        // a new instance is registered again. HookNet and HookGame null `registered` to force
        // that.
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        ZRoutedRpc.instance.Register<int, Vector3, Vector3, float>(Rpc,
            (sender, cue, at, dir, size) =>
            {
                // Play already showed the cue locally, so a message carrying this peer's own id is
                // dropped to avoid drawing it twice.
                if (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.m_id) return;
                Received++;
                Show((Cue)cue, at, dir, size);
            });
        registered = ZRoutedRpc.instance;
    }
    static ZRoutedRpc registered;

    /// <summary>
    /// One slot per cue, indexed by its int value. Repeat suppression therefore remembers only the
    /// latest time and position of each cue, not every place it played.
    /// </summary>
    static readonly float[] lastAt = new float[(int)Cue.Count];
    static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];

    static void Show(Cue cue, Vector3 at, Vector3 dir, float size)
    {
        // An out-of-range int from the network, or a headless process, returns before any counter
        // moves.
        if ((int)cue < 0 || (int)cue >= (int)Cue.Count || Env.Headless) return;
        // Every real cue has an entry. RageRise maps to an empty array, so it still passes here
        // and draws its procedural burst with no prefab.
        if (!recipes.TryGetValue(cue, out Step[] steps)) return;

        // Distance gate.
        GameCamera gc = GameCamera.instance;
        // Squared distances avoid a square root: with fx.audible at 40, anything more than 1600
        // squared metres from the camera is skipped. With no GameCamera the distance gate is
        // skipped.
        float heard = Tunables.Of("fx.audible");
        if (gc != null && (gc.transform.position - at).sqrMagnitude > heard * heard) return;

        // The same cue at the same spot within the repeat window plays once.
        int ci = (int)cue;
        // The window is never shorter than 0.08 s, and "same spot" means within 1 m. For example,
        // Taste at t=10.00 at the origin and again at t=10.05 at (0.5,0,0) gives 0.05 < 0.08 and
        // 0.25 < 1, so the second one is dropped.
        if (Time.time - lastAt[ci] < Mathf.Max(0.08f, Tunables.Of("fx.repeat"))
            && (lastPos[ci] - at).sqrMagnitude < 1f) return;
        // Updated only when the cue plays, so suppressed repeats do not keep extending the window.
        lastAt[ci] = Time.time; lastPos[ci] = at;

        Shown++;
        // Seen keeps, per cue, the names of what was drawn. Note caps each list at 64 entries, so
        // it stops growing in long sessions.
        if (!Seen.TryGetValue(cue, out List<string> seen))
            Seen[cue] = seen = new List<string>();
        void Note(string n) { if (seen.Count < 64) seen.Add(n); }

        // The caller's size is clamped to 0.4–1.8, so 3 becomes 1.8. This factor scales burst
        // radii, ring radii and every prefab step.
        float sz = Mathf.Clamp(size, 0.4f, 1.8f);
        Vector3 up = Vector3.up;
        // A zero direction falls back to straight up, so aimed sprays still have an axis.
        Vector3 aim = dir.sqrMagnitude > 0.0001f ? dir.normalized : up;

        // The procedural layer. Burst takes a radius, a spark count, an aim, a speed and a
        // gravity, where negative gravity floats sparks upward. Rings are placed at Feet(at).
        switch (cue)
        {
            case Cue.BloodFull:
                Burst(at, Blood, 0.22f * sz, 14, up, 1.8f, -0.25f);
                Burst(at + Vector3.up * 0.35f, Crimson, 0.12f * sz, 8, up, 1.1f, -0.4f);
                Ring.Make(Feet(at), Crimson, 1.1f * sz);
                Note("PT_BersBurst"); Note("PT_BersRing");
                break;
            case Cue.Unbowed:
                Ring.Make(Feet(at), Steel, 0.9f * sz);
                Burst(at, Steel, 0.12f * sz, 8, up, 1.6f, 0.1f);
                Note("PT_BersRing");
                break;
            case Cue.Taste:
                Burst(at, Blood, 0.07f * sz, 5, aim, 1.6f, -0.2f);
                Note("PT_BersBurst");
                break;
            case Cue.FrenzyStart:
                Burst(at + Vector3.up * 0.2f, Blood, 0.30f * sz, 18, up, 2.6f, -0.35f);
                Ring.Make(Feet(at), Crimson, 1.5f * sz);
                Note("PT_BersBurst"); Note("PT_BersRing");
                break;
            case Cue.FrenzyEnd:
                Burst(at, Crimson, 0.12f * sz, 6, up, 0.8f, -0.30f);
                Note("PT_BersBurst");
                break;
            case Cue.Memory:
                Ring.Make(Feet(at), Crimson, 0.75f * sz);
                Burst(at + Vector3.up * 0.9f, Blood, 0.08f * sz, 6, up, 1.2f, -0.3f);
                Note("PT_BersRing");
                break;
            case Cue.Covenant:
                Burst(at, Crimson, 0.10f * sz, 8, up, 1.0f, -0.4f);
                Note("PT_BersBurst");
                break;
            case Cue.Rend:
                Burst(at, Steel, 0.06f * sz, 6, aim, 2.4f, 0.3f);
                Note("PT_BersBurst");
                break;
            case Cue.Breach:
                Burst(at, Rust, 0.22f * sz, 14, aim, 3.2f, 0.25f);
                Burst(at, Blood, 0.12f * sz, 8, aim, 2.0f, -0.1f);
                Note("PT_BersBurst");
                break;
            case Cue.Temper:
                Ring.Make(Feet(at), Steel, 1.1f * sz);
                Burst(at, Steel, 0.15f * sz, 10, up, 2.0f, 0f);
                Note("PT_BersRing");
                break;
            case Cue.TwinBite:
                Burst(at, Gold, 0.12f * sz, 9, aim, 2.8f, 0.3f);
                Note("PT_BersBurst");
                break;
            case Cue.RageRise:
                Burst(at, Crimson, 0.05f * sz, 4, up, 0.9f, -0.4f);
                Note("PT_BersBurst");
                break;
            case Cue.RageFull:
                Burst(at, Blood, 0.14f * sz, 10, up, 1.4f, -0.4f);
                Note("PT_BersBurst");
                break;
        }

        // Prefabs face the given direction, or keep the identity rotation when there is none.
        Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
        foreach (Step st in steps)
        {
            // Names are alternatives: the first one that resolves plays.
            foreach (string n in st.Names)
            {
                // An unresolved name falls through to the next alternative in the step.
                GameObject go = WaveFx.Resolve(n);
                if (go == null) continue;
                GameObject inst = Fx.Local(go, at, rot);
                // If spawning fails, the break abandons the whole step without trying the
                // remaining names.
                if (inst == null) break;
                float scale = st.Scale * sz;
                // The step scale is multiplied by sz. For Unbowed sparks at sz 1, 0.5 × 1 = 0.5,
                // so the prefab is scaled. Each particle system is switched to Hierarchy scaling
                // so the transform scale reaches its particles. A sound step at sz 1 gives exactly
                // 1 and is left untouched.
                if (!Mathf.Approximately(scale, 1f))
                {
                    foreach (ParticleSystem ps in inst.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystem.MainModule m = ps.main;
                        m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    }
                    inst.transform.localScale *= scale;
                }
                // Only steps that carry a tint are recoloured.
                if (st.Tint != null) Smite.Tint(inst, st.Tint.Value);
                // Damp the prefab's own lights.
                foreach (Light li in inst.GetComponentsInChildren<Light>(true))
                {
                    // Each prefab light is cut to 40% intensity and capped at 2.5 range.
                    li.intensity *= 0.4f;
                    li.range = Mathf.Min(li.range, 2.5f);
                }
                // A volume of 1 leaves the sounds alone. Anything else is applied to every ZSFX
                // under the instance.
                if (!Mathf.Approximately(st.Volume, 1f))
                    foreach (ZSFX z in inst.GetComponentsInChildren<ZSFX>(true))
                        z.SetVolumeModifier(st.Volume);
                // A prefab with its own TimedDestruction keeps its lifetime. Anything else is
                // removed after 4 s.
                if (inst.GetComponent<TimedDestruction>() == null) Object.Destroy(inst, 4f);
                // Records the alternative that actually played, which may not be the first name in
                // the step.
                Note(n);
                break;
            }
        }
    }

    /// <summary>
    /// Lifts the point Floor.Under returns by 0.15, so rings sit just above the surface under `at`.
    /// </summary>
    static Vector3 Feet(Vector3 at)
        => Floor.Under(at, 2f, 4f) + Vector3.up * 0.15f;

    /// <summary>
    /// The shared palette used by cues, aura loops, wounds and the twin glint.
    /// </summary>
    public static readonly Color Blood = new Color(0.78f, 0.05f, 0.07f);
    public static readonly Color Crimson = new Color(0.55f, 0.02f, 0.05f);
    public static readonly Color Rust = new Color(0.75f, 0.28f, 0.1f);
    public static readonly Color Steel = new Color(0.72f, 0.8f, 0.95f);
    public static readonly Color Gold = new Color(1f, 0.72f, 0.3f);

    /// <summary>
    /// The prefab steps of each cue. Within a step, names are ordered fallbacks. Show skips any cue
    /// missing here, and Expected indexes this dictionary directly.
    /// </summary>
    static readonly Dictionary<Cue, Step[]> recipes = new()
    {
        [Cue.BloodFull] = new[]
        {
            S(1f, 0.6f, null, "sfx_weapons_blood_enable"),
        },
        [Cue.Unbowed] = new[]
        {
            S(0.5f, 1f, Steel, "vfx_HitSparks"),
            S(1f, 0.45f, null, "sfx_metal_shield_blocked", "sfx_metal_blocked"),
        },
        [Cue.Taste] = new[]
        {
            S(1f, 0.3f, null, "sfx_weapons_blood_impact", "sfx_hit"),
        },
        [Cue.FrenzyStart] = new[]
        {
            S(1f, 0.65f, null, "sfx_fenring_howl", "sfx_wolf_haul"),
            S(1f, 0.5f, null, "sfx_weapons_blood_enable"),
        },
        [Cue.FrenzyEnd] = new[]
        {
            S(1f, 0.4f, null, "sfx_weapons_blood_impact", "sfx_hit"),
        },
        [Cue.Memory] = new[]
        {
            S(1f, 0.3f, null, "sfx_fenring_howl", "sfx_wolf_haul"),
        },
        [Cue.Covenant] = new[]
        {
            S(1f, 0.35f, null, "sfx_weapons_blood_impact", "sfx_hit"),
        },
        [Cue.Rend] = new[]
        {
            S(0.5f, 1f, Steel, "vfx_HitSparks"),
            S(1f, 0.4f, null, "sfx_metal_blocked"),
        },
        [Cue.Breach] = new[]
        {
            S(0.7f, 1f, null, "fx_crit"),
            S(0.8f, 1f, Steel, "vfx_HitSparks"),
            S(1f, 0.8f, null, "sfx_metalbars_break", "sfx_metal_shield_blocked"),
        },
        [Cue.Temper] = new[]
        {
            S(0.6f, 1f, Steel, "vfx_HitSparks"),
            S(1f, 0.7f, null, "sfx_metal_shield_blocked", "sfx_metal_blocked"),
        },
        [Cue.TwinBite] = new[]
        {
            S(0.6f, 1f, Gold, "vfx_HitSparks"),
            S(1f, 0.6f, null, "sfx_axe_hit", "sfx_battleaxe_hit"),
        },
        // Bar motion carries no prefab.
        [Cue.RageRise] = new Step[0],
        [Cue.RageFull] = new[]
        {
            S(1f, 0.45f, null, "sfx_weapons_blood_enable"),
        },
    };

    // ----------------------------------------------------------- poofs

    /// <summary>A spray of streaks, an expanding shell and a fading light,
    /// all on the shared glow material.</summary>
    static void Burst(Vector3 at, Color col, float radius, int sparks, Vector3 aim,
                      float speed, float gravity)
    {
        // Without the glow material nothing is drawn, including the shell and the light.
        Material mat = InfusionLook.Glow();
        if (mat == null) return;

        var go = new GameObject("PT_BersBurst");
        go.transform.position = at;
        // The cone emits along its local forward axis, so this rotation points the spray along
        // `aim`, or up when aim is near zero.
        go.transform.rotation = Quaternion.LookRotation(aim.sqrMagnitude > 0.0001f ? aim : Vector3.up);

        // The spray: stretched streaks launched at the impact.
        ParticleSystem ps = Particles(go, mat, false, ParticleSystemRenderMode.Stretch);
        var main = ps.main;
        main.duration = 0.1f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.30f, 0.55f);
        // Each streak leaves at between half and full `speed`.
        main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
        main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.08f);
        main.startColor = col;
        main.gravityModifier = gravity;
        // Two slots of headroom over the single burst of `sparks`.
        main.maxParticles = sparks + 2;

        var em = ps.emission;
        // One burst at time zero of `sparks` particles. The count is narrowed to short as Burst
        // requires.
        em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)sparks) });

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Cone;
        // A 55° cone from a 3 cm radius spreads the streaks around the aim.
        shape.angle = 55f;
        shape.radius = 0.03f;
        ps.Play();

        // The expanding shell.
        var coreGo = new GameObject("PT_BersCore");
        // Parented to the burst root, so the root's timed destroy also removes it.
        coreGo.transform.SetParent(go.transform, false);
        ParticleSystem core = Particles(coreGo, mat, false, ParticleSystemRenderMode.Billboard);
        var cm = core.main;
        cm.duration = 0.1f;
        cm.startLifetime = 0.28f;
        cm.startSpeed = 0f;
        // The shell starts at 2.4 × radius and shrinks linearly to 20% of that size. Radius 0.22
        // gives 0.528 at birth and about 0.106 at death.
        cm.startSize = radius * 2.4f;
        cm.maxParticles = 1;
        // The colour is kept but alpha is capped at 0.75, so the shell reads softer than the
        // streaks.
        cm.startColor = new Color(col.r, col.g, col.b, 0.75f);
        var ce = core.emission;
        ce.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
        var cs = core.shape;
        // With shape disabled, the single particle appears exactly at the centre.
        cs.enabled = false;
        var size = core.sizeOverLifetime;
        size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
        core.Play();

        // A light that fades.
        var lightGo = new GameObject("PT_BersLight");
        lightGo.transform.SetParent(go.transform, false);
        Light lt = lightGo.AddComponent<Light>();
        lt.type = LightType.Point;
        lt.shadows = LightShadows.None;
        lt.color = col;
        // Range is 7 × radius, clamped to 1.2–4.5. Radius 0.22 gives 1.54, and radius 0.05 gives
        // 0.35, raised to 1.2.
        lt.range = Mathf.Clamp(radius * 7f, 1.2f, 4.5f);
        lt.intensity = 1.6f;
        // The light falls linearly from 1.6 to zero over 0.3 s.
        lightGo.AddComponent<Fade>().Set(lt, 0.3f);

        // After 1.2 s the root goes, taking the shell and the light with it. This outlasts the
        // longest streak, 0.1 s of emission plus 0.55 s of life.
        Object.Destroy(go, 1.2f);
    }

    static ParticleSystem Particles(GameObject go, Material mat, bool loop,
                                    ParticleSystemRenderMode mode)
    {
        var ps = go.AddComponent<ParticleSystem>();
        // A new system is stopped and cleared before configuration, because Unity rejects changing
        // main.duration on a playing system, and Burst sets it.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = loop;
        main.playOnAwake = false;
        // World simulation leaves emitted particles where they spawned when the parent moves. Hand
        // and target glints switch this back to Local.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var em = ps.emission;
        // No continuous emission by default. Callers opt in with bursts or their own rate.
        em.rateOverTime = 0f;
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var fade = new Gradient();
        // Alpha rises from 0 to full over the first 10% of each particle's life, then falls to 0
        // by the end. The colour keys are white so startColor shows unchanged.
        fade.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(fade);

        // Adding a ParticleSystem also adds its renderer, so this lookup finds one. sharedMaterial
        // assigns the shared glow material without creating a per-object copy.
        ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = mode;
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
        if (mode == ParticleSystemRenderMode.Stretch)
        {
            // Stretched streaks get their length from both velocity and the base length factor.
            r.velocityScale = 0.08f;
            r.lengthScale = 2.4f;
        }
        return ps;
    }

    /// <summary>Fades a point light out over a fixed life.</summary>
    sealed class Fade : MonoBehaviour
    {
        Light light;
        float from;
        float born;
        float life;

        public void Set(Light l, float seconds)
        {
            light = l;
            // Remembers the starting intensity. Update scales it linearly to zero: 1.6 at birth,
            // 0.8 after 0.15 s of a 0.3 s life, and 0 from then on because of the clamp.
            from = l.intensity;
            born = Time.time;
            life = seconds;
        }

        void Update()
        {
            if (light != null)
                light.intensity = from * Mathf.Clamp01(1f - (Time.time - born) / life);
        }
    }

    /// <summary>
    /// An expanding ring on the ground: a LineRenderer tracing a circle whose
    /// radius grows with an ease-out, its alpha collapsing over the same life.
    /// The line material is a copy of the glow material with a band texture
    /// that is full through the middle and fades at both edges.
    /// </summary>
    sealed class Ring : MonoBehaviour
    {
        LineRenderer line;
        Color col;
        float radius;
        float born;
        Vector3 centre;

        /// <summary>
        /// 48 points around the circle, and a 0.55 s life. Make destroys the object 0.1 s after
        /// that.
        /// </summary>
        const int Points = 48;
        const float Life = 0.55f;

        /// <summary>
        /// Built once and cached statically, and kept across scene loads, so every ring shares one
        /// material.
        /// </summary>
        static Material lineMat;

        static Material LineMat()
        {
            if (lineMat != null) return lineMat;
            Material glow = InfusionLook.Glow();
            if (glow == null) return null;
            // Four texels wide and 32 tall. The 32 rows run across the ribbon's width.
            var nm = new Texture2D(4, 32, TextureFormat.RGBA32, false) { name = "PT_BersLine" };
            nm.wrapMode = TextureWrapMode.Clamp;
            Color32[] pix = new Color32[32 * 4];
            for (int y = 0; y < 32; y++)
            {
                // Across the ribbon: full through the middle, zero at the
                // rims, smoothed.
                float across = (y + 0.5f) / 32f * 2f - 1f;
                float e = Mathf.Abs(across);
                float a = Mathf.Clamp01(1f - e);
                a = a * a * (3f - 2f * a);
                byte band = (byte)(a * 255f);
                for (int x = 0; x < 4; x++) pix[y * 4 + x] = new Color32(band, band, band, band);
            }
            nm.SetPixels32(pix);
            // Uploads the texture without mipmaps and drops its CPU copy, so the pixels cannot be
            // read back afterwards.
            nm.Apply(false, true);
            Object.DontDestroyOnLoad(nm);

            // A copy, so the shared glow material is left untouched.
            lineMat = new Material(glow) { name = "PT_BersLine", mainTexture = nm };
            // The band is set under whichever of the two common texture property names the shader
            // has.
            foreach (string tn in new[] { "_MainTex", "_BaseMap" })
                if (lineMat.HasProperty(tn)) lineMat.SetTexture(tn, nm);
            Object.DontDestroyOnLoad(lineMat);
            return lineMat;
        }

        public static void Make(Vector3 at, Color c, float r)
        {
            // Without a line material, no ring is made.
            Material mat = LineMat();
            if (mat == null) return;
            var go = new GameObject("PT_BersRing");
            var ring = go.AddComponent<Ring>();
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = Points;
            // View alignment turns the ribbon toward the camera, and Stretch maps the texture once
            // along the whole loop, so the band runs across its width.
            line.alignment = LineAlignment.View;
            line.widthMultiplier = 0.10f;
            line.numCapVertices = 0;
            line.sharedMaterial = mat;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            line.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            ring.line = line;
            ring.col = c;
            ring.radius = r;
            ring.born = Time.time;
            ring.centre = at;
            // Runs Step immediately so the first rendered frame already has the circle, instead of
            // 48 points at the origin.
            ring.Step();
            Object.Destroy(go, Life + 0.1f);
        }

        void Update() => Step();

        void Step()
        {
            float t = Mathf.Clamp01((Time.time - born) / Life);
            // An ease-out from 35% to 100% of the radius. At t = 0.5, 1 − 0.25 = 0.75, giving 0.35
            // + 0.65 × 0.75 = 0.8375 of the radius, or about 0.92 for r = 1.1.
            float r = Mathf.Lerp(radius * 0.35f, radius, 1f - (1f - t) * (1f - t));
            for (int i = 0; i < Points; i++)
            {
                // The angles are evenly spaced, and the line's loop flag joins the last point back
                // to the first.
                float a = i * Mathf.PI * 2f / Points;
                line.SetPosition(i, centre + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r));
            }
            // Alpha is 1 − t², so it stays high early (0.75 at halfway) and reaches 0 at the end
            // of life.
            Color now = new Color(col.r, col.g, col.b, 1f - t * t);
            line.startColor = now;
            line.endColor = now;
        }
    }

    // ---------------------------------------------------- the tree's aura

    public const int AuraBlood = 1;
    /// <summary>
    /// Bits of the aura mask, combined with OR. A mask of 3 shows both Blood and Frenzy.
    /// </summary>
    public const int AuraFrenzy = 2;
    /// <summary>
    /// The key comes from a stable hash, so every peer reads the same ZDO field.
    /// </summary>
    static readonly int AuraKey = StringExtensionMethods.GetStableHashCode("pt_bers_aura");

    /// <summary>
    /// The local player's own mask. AuraOf returns it directly, without a ZDO read.
    /// </summary>
    static int own;          // our live mask

    /// <summary>Sets or clears a bit of our mask and publishes it on our
    /// ZDO when it changed. A bit of 0 clears the whole mask.</summary>
    public static void Aura(Player p, int bit, bool on)
    {
        // For example, with own = 1, Aura(p, 2, true) makes it 3 and publishes the change, while
        // Aura(p, 0, …) makes it 0. The ZDO is written only when the mask changed and this peer
        // owns a valid view.
        int before = own;
        if (bit == 0) own = 0;
        else if (on) own |= bit;
        else own &= ~bit;
        if (own == before || p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;

        // Stored on the player's ZDO so other peers read it through AuraOf.
        p.m_nview.GetZDO().Set(AuraKey, own);
    }

    public static int AuraOf(Player p)
    {
        if (p == null) return 0;
        // The local player answers from `own`. Everyone else is read from their ZDO, and a player
        // with no valid view reads as 0.
        if (p == Player.m_localPlayer) return own;
        ZDO z = p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
        return z == null ? 0 : z.GetInt(AuraKey);
    }

    static float nextScan;

    /// <summary>Every frame: keep aura visuals on whoever is advertising one,
    /// and update the marks.</summary>
    public static void Local(Player me)
    {
        if (Env.Headless) return;

        // Players are scanned at most four times a second. Markers_ is still called on every
        // frame.
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + 0.25f;
            foreach (Player q in Player.GetAllPlayers())
            {
                if (q == null) continue;
                int mask = AuraOf(q);
                AuraView v = q.GetComponent<AuraView>();
                // AuraView is added only when a non-zero mask appears. An existing view also
                // receives a zero mask, which starts its idle countdown.
                if (mask != 0 && v == null) { v = q.gameObject.AddComponent<AuraView>(); AurasDrawn++; }
                if (v != null) v.Want(mask);
            }
        }

        Markers_(me);
    }

    sealed class AuraView : MonoBehaviour
    {
        ParticleSystem frenzy, blood;
        Light glow;
        int mask;
        Player body;
        /// <summary>
        /// A value of −1 means not idle. Otherwise it holds the time the mask first became zero.
        /// </summary>
        float idleSince = -1f;

        public void Want(int m)
        {
            mask = m;
            // A non-zero mask cancels the countdown. Repeated zeros keep the first start time, so
            // regular scans do not postpone removal.
            if (m != 0) { idleSince = -1f; return; }
            if (idleSince < 0f) idleSince = Time.time;
        }

        void Start()
        {
            body = GetComponent<Player>();
            Material mat = InfusionLook.Glow();
            // Without the glow material the component removes itself. Update's null checks cover
            // any frame that runs before removal.
            if (mat == null) { Object.Destroy(this); return; }

            // Frenzy is a dense loop at 13 particles per second drifting upward. Blood is a
            // sparser crimson loop at 4.5 per second.
            frenzy = Loop("PT_BersFrenzy", mat, Blood, 13f, 0.7f, 0.9f, -0.5f, 0.035f, ParticleSystemShapeType.Sphere, 0.35f);
            blood = Loop("PT_BersBlood", mat, Crimson, 4.5f, 0.8f, 0.15f, -0.2f, 0.025f, ParticleSystemShapeType.Sphere, 0.22f);

            var go = new GameObject("PT_BersGlow");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 1.1f;
            glow = go.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.shadows = LightShadows.None;
            glow.color = Crimson;
            glow.range = 2.5f;
            glow.intensity = 0f;
        }

        ParticleSystem Loop(string name, Material mat, Color col, float rate, float life,
                            float speed, float gravity, float size, ParticleSystemShapeType shape,
                            float radius)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // Frenzy sits at 1.0 above the player's root and every other loop at 1.3, chosen by
            // the name passed in.
            go.transform.localPosition = Vector3.up * (name == "PT_BersFrenzy" ? 1.0f : 1.3f);
            go.transform.localRotation = Quaternion.identity;
            ParticleSystem ps = Particles(go, mat, true, ParticleSystemRenderMode.Billboard);
            var main = ps.main;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startColor = col;
            main.gravityModifier = gravity;
            main.maxParticles = 64;
            var em = ps.emission;
            em.rateOverTime = rate;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = shape;
            sh.radius = radius;
            return ps;
        }

        void Update()
        {
            // A missing or dead body shows nothing, whatever the advertised mask.
            if (body == null || body.IsDead()) mask = 0;

            Set(frenzy, (mask & AuraFrenzy) != 0);
            Set(blood, (mask & AuraBlood) != 0);
            if (glow != null)
            {
                // Frenzy pulses the light between 0.6 and 1.0, at 9 radians per second, or about
                // 1.4 Hz. Blood alone holds it at 0.25, and no aura targets 0.
                float want = (mask & AuraFrenzy) != 0
                           ? 0.8f + 0.2f * Mathf.Sin(Time.time * 9f)
                           : (mask & AuraBlood) != 0 ? 0.25f : 0f;
                // Intensity moves at 4 units per second, so going from 0 to 0.25 takes about 0.06
                // s.
                glow.intensity = Mathf.MoveTowards(glow.intensity, want, Time.deltaTime * 4f);
            }

            // Self-destruct once idle a few seconds, so an idle Berserker
            // carries no component or Light at all.
            if (mask == 0 && idleSince >= 0f && Time.time - idleSince > 3f) Object.Destroy(this);
        }

        static void Set(ParticleSystem ps, bool on)
        {
            if (ps == null) return;
            // Play only starts a stopped system. StopEmitting lets particles already alive finish
            // their life instead of vanishing.
            if (on && !ps.isEmitting) ps.Play();
            else if (!on && ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        void OnDestroy()
        {
            // The loops and the light live on separate child objects, so removing this component
            // alone would leave them behind.
            if (frenzy != null) Object.Destroy(frenzy.gameObject);
            if (blood != null) Object.Destroy(blood.gameObject);
            if (glow != null) Object.Destroy(glow.gameObject);
        }
    }

    /// <summary>
    /// The wound on each marked enemy that is still standing.
    /// </summary>
    static readonly Dictionary<ZDOID, ParticleSystem> markers = new();
    /// <summary>
    /// Keys to remove are gathered first, because the dictionary cannot change while it is being
    /// enumerated. The list is reused between passes.
    /// </summary>
    static readonly List<ZDOID> drop = new();

    static float nextMarks;

    /// <summary>
    /// Wounds currently tracked, unlike Markers, which only counts creations.
    /// </summary>
    public static int MarkersLive => markers.Count;

    static void Markers_(Player me)
    {
        // Runs at most ten times a second, and not at all without a local player.
        if (me == null || Time.time < nextMarks) return;
        nextMarks = Time.time + 0.1f;

        Material mat = InfusionLook.Glow();
        if (mat == null) return;

        // Rebuilt on each pass from Berserker.Marked. Only ids whose character is found and for
        // which Berserker.Ready returns true count as live.
        var live = new HashSet<ZDOID>();
        foreach (ZDOID id in Berserker.Marked)
        {
            GameObject o = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Character c = o != null ? o.GetComponent<Character>() : null;
            if (c != null && Berserker.Ready(c)) live.Add(id);

            // A wound is created once per id. Later passes only confirm that it is still live.
            if (c == null || !Berserker.Ready(c) || markers.ContainsKey(id)) continue;

            var go = new GameObject("PT_BersWound");
            // Parented to the enemy so it follows, and placed at the enemy's centre point.
            go.transform.SetParent(c.transform, false);
            go.transform.position = c.GetCenterPoint();
            ParticleSystem ps = Particles(go, mat, true, ParticleSystemRenderMode.Billboard);
            var main = ps.main;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
            main.startColor = Rust;
            main.gravityModifier = -0.15f;
            main.maxParticles = 40;
            var em = ps.emission;
            em.rateOverTime = 22f;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            // The sphere is 0.8 × the character's radius, clamped to 0.3–1.2, so radius 0.5 gives
            // 0.4.
            sh.radius = Mathf.Clamp(c.GetRadius() * 0.8f, 0.3f, 1.2f);
            ps.Play();
            markers[id] = ps;
            Markers++;
        }

        // Anything we are showing that is no longer marked or is gone.
        drop.Clear();
        // An entry whose system reads null, or whose id is no longer live, is dropped.
        foreach (var kv in markers) if (kv.Value == null || !live.Contains(kv.Key)) drop.Add(kv.Key);
        foreach (ZDOID id in drop)
        {
            // Emission stops and the object goes 0.8 s later, enough for particles of at most 0.7
            // s to fade out.
            if (markers[id] != null) Object.Destroy(markers[id].gameObject, 0.8f);
            if (markers[id] != null) markers[id].Stop(true, ParticleSystemStopBehavior.StopEmitting);
            markers.Remove(id);
        }

        // The glint in the striking hand.
        bool twin = Berserker.TwinReady(me, out bool offLeft, out ZDOID tgt);
        VisEquipment ve = me.m_visEquipment;
        // The glint attaches to the off hand that TwinReady names.
        Transform grip = ve != null ? (offLeft ? ve.m_leftHand : ve.m_rightHand) : null;

        if (twin && grip != null)
        {
            // Rebuilt when there is none yet or when the striking side changes. Otherwise the
            // existing glint stays.
            if (hand == null || handLeft != offLeft)
            {
                if (hand != null) Object.Destroy(hand.gameObject);
                var go = new GameObject("PT_BersFang");
                go.transform.SetParent(grip, false);
                hand = Particles(go, mat, true, ParticleSystemRenderMode.Billboard);
                handLeft = offLeft;
                var main = hand.main;
                main.duration = 1f;
                main.startLifetime = 0.35f;
                main.startSpeed = 0.15f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
                main.startColor = Gold;
                main.maxParticles = 24;
                // Local simulation carries the particles with the hand as it moves.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                var em = hand.emission;
                em.rateOverTime = 30f;
                var sh = hand.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Sphere;
                sh.radius = 0.08f;
                hand.Play();
            }
        }
        else if (!twin && hand != null)
        {
            Object.Destroy(hand.gameObject); hand = null;
        }

        // The mark on whoever we will strike back at.
        if (twin && tgt != twinMarkOn)
        {
            if (twinMark != null) Object.Destroy(twinMark.gameObject);
            twinMark = null;
            twinMarkOn = tgt;
            GameObject to = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(tgt) : null;
            Character tc = to != null ? to.GetComponent<Character>() : null;
            if (tc != null)
            {
                var go = new GameObject("PT_BersFangMark");
                go.transform.SetParent(tc.transform, false);
                // Sits 0.25 above the target's top point, parented so it follows.
                go.transform.position = tc.GetTopPoint() + Vector3.up * 0.25f;
                twinMark = Particles(go, mat, true, ParticleSystemRenderMode.Billboard);
                var tmain = twinMark.main;
                tmain.duration = 1f;
                tmain.startLifetime = 0.4f;
                tmain.startSpeed = 0.1f;
                tmain.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.14f);
                tmain.startColor = Gold;
                tmain.maxParticles = 16;
                tmain.simulationSpace = ParticleSystemSimulationSpace.Local;
                var tem = twinMark.emission;
                tem.rateOverTime = 14f;
                var tsh = twinMark.shape;
                tsh.enabled = true;
                tsh.shapeType = ParticleSystemShapeType.Sphere;
                tsh.radius = 0.1f;
                twinMark.Play();
            }
        }
        else if (!twin && twinMark != null)
        {
            // Resetting twinMarkOn to None lets the next ready strike on the same target build its
            // mark again.
            Object.Destroy(twinMark.gameObject); twinMark = null; twinMarkOn = ZDOID.None;
        }
    }

    /// <summary>
    /// State for the single twin-strike glint and target mark. HandGlint exposes whether the hand
    /// glint exists.
    /// </summary>
    static ParticleSystem hand;
    static bool handLeft;
    public static bool HandGlint => hand != null;
    static ParticleSystem twinMark;
    static ZDOID twinMarkOn;

    // ------------------------------------------------------- registration

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    static class Join
    {
        static bool Prepare() => true;
        static void Postfix(Player __instance)
        {
            // Only the local player's spawn matters. Registration happens even when headless, and
            // the prewarm only with graphics.
            if (__instance != Player.m_localPlayer) return;
            Register();
            if (Env.Headless) return;
            try
            {
                var objs = new List<GameObject>();
                // Collects the first resolving prefab of each step and prewarms them. RageRise
                // contributes none.
                foreach (var steps in recipes.Values)
                    foreach (Step s in steps)
                    {
                        // First resolving name only: names are alternatives.
                        foreach (string n in s.Names)
                        {
                            GameObject go = WaveFx.Resolve(n);
                            if (go != null) { objs.Add(go); break; }
                        }
                    }
                Fx.Prewarm(objs);
                // Called here so the shared glow material already exists before the first burst.
                InfusionLook.Glow();
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[BerserkerFx] prewarm: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
    static class HookNet
    {
        static bool Prepare() => true;
        /// <summary>
        /// A new ZNet invalidates the old RPC registration, the tracked wounds, the glint
        /// references and the local aura mask, so all of them are reset.
        /// </summary>
        static void Postfix() { registered = null; markers.Clear(); hand = null; twinMark = null; own = 0; }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    static class HookGame
    {
        static bool Prepare() => true;
        /// <summary>
        /// Registers against the ZRoutedRpc present when the game starts.
        /// </summary>
        static void Postfix() { registered = null; Register(); }
    }

    /// <summary>Which prefab each step of a cue asks for first.</summary>
    public static string[] Expected(Cue c)
    {
        // Returns each step's first name, whether or not it resolves. A cue absent from recipes,
        // such as Count, throws here, and RageRise returns an empty array.
        Step[] r = recipes[c];
        var o = new string[r.Length];
        for (int i = 0; i < r.Length; i++) o[i] = r[i].Names[0];
        return o;
    }

    /// <summary>One step of a cue: alternative prefab names, a scale, a
    /// volume and an optional tint.</summary>
    sealed class Step
    {
        /// <summary>
        /// Names are in order of preference. Scale is multiplied by the cue's clamped size. A
        /// volume of 1 leaves sounds as they are, and a null Tint leaves colours alone.
        /// </summary>
        public string[] Names;
        public float Scale = 1f;
        public float Volume = 1f;
        public Color? Tint;
    }

    // ---------------------------------------------------- what was shown

    public static readonly Dictionary<Cue, List<string>> Seen = new();
}
