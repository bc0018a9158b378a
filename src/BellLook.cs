/*
 * Builds and animates the bell target that BellFx rings. Build assembles a rig of slab, stand and
 * bell mesh hung on a pivot, plus colliders left disabled and an unlit lamp, then attaches
 * BellLook and BellHover. Start gathers those parts and the emissive materials, measures how far
 * up to drop from, and makes the rim, beam and ring lines. Update first runs the fall, then drives
 * the landing bounce, swing, glow, low-time warning, final sink and frost rings. Ring and Toll
 * record Time.time stamps that Update reads to shape each effect.
 */
namespace PassiveTree;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Fader's Bell as a created target: the game's floor slab and bell stand with the
// bell item's own mesh hung on a pivot, tinted Ice. It drops in from the sky onto
// its ring, then glows, swings and sends frost rings when rung, and reds and shakes
// when its time runs low. On a headless server only the colliders wake.
public sealed class BellLook : MonoBehaviour
{
    private const float Scale = 1.3f;
    private const float SlabHeight = 0.35f;
    private const float StandTop = 2.44f;
    private const float BellHeight = 1.19f;
    public const float FootRadius = 1.1f;
    public const float Height = 4.5f;
    /// <summary>
    /// Height of the stand's top above the ground: 2.44 * 1.3 + 0.35 = 3.522 m.
    /// </summary>
    private static readonly float PivotY = StandTop * Scale + SlabHeight;
    private static readonly Color Ice = new(0.55f, 0.86f, 1f);
    private static readonly Color Warn = new(1f, 0.55f, 0.25f);

    private CreatedTarget ct;
    private Transform rig;
    private Transform pivot;
    private Light lamp;
    private LineRenderer rim, beam;
    private readonly List<Material> glow = new();
    /// <summary>
    /// Three ring lines reused in turn through nextRing; ringAt holds each one's start time and
    /// ringR the radius it grows to.
    /// </summary>
    private readonly LineRenderer[] rings = new LineRenderer[3];
    private readonly float[] ringAt = new float[3];
    private readonly float[] ringR = new float[3];
    private int nextRing;
    /// <summary>
    /// Starting at -99 puts every effect long past: the swing is over and the flash is about
    /// e^-346. The first strike also counts as past the toll gap.
    /// </summary>
    private float swingAt = -99f, tollAt = -99f, glowAt = -99f;
    private Collider[] body;
    private GroundSurface surf;
    private bool landed, ready;
    private float sky;       // metres rig below the ring point while falling
    private float swingPower;
    private float landedAt;  // when the slab reached the ground
    private GameObject voice;

    // Builds the rig: the floor slab and bell stand from the game's prefabs, the bell
    // item's attach mesh under a swinging pivot, the colliders (off until it lands)
    // and a lamp inside the bell.
    public static void Build(GameObject go, GameObject bellItem, ZNetScene scene)
    {
        var rig = new GameObject("rig");
        rig.transform.SetParent(go.transform, false);
        // With no scene the prefab is resolved through WaveFx instead.
        var slabPrefab = scene?.GetPrefab("stone_floor_2x2") ?? WaveFx.Resolve("stone_floor_2x2");
        if (slabPrefab != null)
            CreatedTargets.BuildVisual(rig.transform, slabPrefab.transform, 1f, new Vector3(4.2f, 0.55f, 2.2f), -0.2f);
        var standPrefab = scene?.GetPrefab("fader_bellholder") ?? WaveFx.Resolve("fader_bellholder");
        if (standPrefab != null)
            CreatedTargets.BuildVisual(rig.transform, standPrefab.transform, Scale, default, SlabHeight);
        else Plugin.Log?.LogWarning("[Колокол] нет стойки fader_bellholder: колокол стоит на плите без стойки");
        Plugin.Log?.LogInfo($"[Колокол] вид: плита {slabPrefab != null}, стойка {standPrefab != null}, колокол {bellItem.name}");

        var pivot = new GameObject("pivot");
        pivot.transform.SetParent(rig.transform, false);
        pivot.transform.localPosition = Vector3.up * PivotY;
        // A bell item without an "attach" child uses its whole transform.
        var attach = bellItem.transform.Find("attach") ?? bellItem.transform;
        // The mesh hangs below the pivot by the scaled bell height, 1.19 * 1.3 = 1.547 m.
        CreatedTargets.BuildVisual(pivot.transform, attach, Scale, default, -BellHeight * Scale);

        // colliders, woken when the bell lands
        var capsule = go.AddComponent<CapsuleCollider>();
        // The capsule spans from the ground to 4.5 m, since its centre sits at half the height.
        capsule.radius = FootRadius;
        capsule.height = Height;
        capsule.center = Vector3.up * 2.25f;
        capsule.enabled = false;
        var b = new GameObject("solid");
        b.transform.SetParent(go.transform, false);
        // A second solid box on the static_solid layer covers the slab's long footprint.
        b.layer = LayerMask.NameToLayer("static_solid");
        var box = b.AddComponent<BoxCollider>();
        box.size = new Vector3(3.3f, Height, 1.2f);
        box.center = Vector3.up * 2.25f;
        box.enabled = false;

        // lamp inside the bell - a child of the pivot, so it swings with it
        var lampGo = new GameObject("lamp");
        lampGo.transform.SetParent(pivot.transform, false);
        // Puts the lamp halfway down the bell, 0.7735 m below the pivot.
        lampGo.transform.localPosition = Vector3.down * (BellHeight * Scale * 0.5f);
        var lamp = lampGo.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = Ice;
        lamp.range = 7f;
        // Dark until Update feeds it the strike flash and the warning pulse.
        lamp.intensity = 0f;
        lamp.shadows = LightShadows.None;
        go.AddComponent<BellLook>();
        go.AddComponent<BellHover>();
    }

    /// <summary>
    /// Uses network time when ZNet exists and local time otherwise; the age is measured as this
    /// value minus ct.Born.
    /// </summary>
    private static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
    /// <summary>
    /// Kept at 0.1 s or more so age / Fall never divides by zero.
    /// </summary>
    private float Fall => Mathf.Max(0.1f, Tunables.Of("bell.fall"));

    private void Start()
    {
        ct = GetComponent<CreatedTarget>();
        rig = transform.Find("rig");
        pivot = rig != null ? rig.Find("pivot") : null;
        lamp = GetComponentInChildren<Light>(true);
        // Disabled colliders are included, so Wake can switch them all on.
        body = GetComponentsInChildren<Collider>(true);
        // A headless server has no look to build: only the colliders wake.
        if (Env.Headless || rig == null)
        {
            Wake();
            enabled = false;
            return;
        }
        // Reading mr.materials gives this renderer its own material copies, so emission changes
        // stay on this bell; OnDestroy frees them.
        foreach (var mr in pivot.GetComponentsInChildren<MeshRenderer>(true))
            foreach (var m in mr.materials)
                if (m != null && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    glow.Add(m);
                }
        surf = GroundSurface.At(transform.position);
        // Drop height is the sky point's height above the bell minus its 4.5 m height, at least 1
        // m. A point 40 m up gives 35.5 m.
        sky = Mathf.Max(1f, Floor.Sky(transform.position, 28f).y - transform.position.y - Height);
        var m2 = Lines.Material;
        if (m2 != null)
        {
            rim = Line(m2, true);
            beam = Line(m2, false);
            for (var i = 0; i < rings.Length; i++)
            {
                rings[i] = Line(m2, true);
                rings[i].enabled = false;
                ringAt[i] = -99f;
            }
        }
        ready = true;
        // A bell whose fall ended more than 0.25 s ago, for example one first seen after that,
        // starts on the ground with no animation.
        if (Now - ct.Born >= Fall + 0.25f)
        {
            // Already past its fall: standing on the ground.
            landed = true;
            // Dating the landing 9 s back keeps the landing dip, which lasts 0.35 s, from playing.
            landedAt = Time.time - 9f;
            Wake();
            rig.localPosition = Vector3.zero;
            DrawRim();
            if (beam != null) beam.enabled = false;
        }
        else rig.localPosition = Vector3.up * sky;
    }

    private void OnDestroy()
    {
        foreach (var m in glow)
            if (m != null) Destroy(m);
        glow.Clear();
    }

    private LineRenderer Line(Material m, bool loop)
    {
        var go = new GameObject("l");
        go.transform.SetParent(transform, false);
        var l = go.AddComponent<LineRenderer>();
        l.sharedMaterial = m;
        l.useWorldSpace = true;
        l.loop = loop;
        l.alignment = LineAlignment.View;
        l.textureMode = LineTextureMode.Stretch;
        l.numCapVertices = 2;
        l.numCornerVertices = 1;
        l.shadowCastingMode = ShadowCastingMode.Off;
        l.receiveShadows = false;
        l.lightProbeUsage = LightProbeUsage.Off;
        l.reflectionProbeUsage = ReflectionProbeUsage.Off;
        return l;
    }

    private void Wake()
    {
        if (body != null)
            foreach (var c in body)
                if (c != null) c.enabled = true;
    }

    private void Paint(LineRenderer l, Color c, float a, float width)
    {
        var lit = new Color(c.r, c.g, c.b, a);
        l.startColor = lit;
        l.endColor = lit;
        l.startWidth = width;
        l.endWidth = width;
    }

    internal static void Circle(LineRenderer l, Vector3 at, float r, GroundSurface surf, int points = 56)
    {
        l.positionCount = points;
        for (var i = 0; i < points; i++)
        {
            // Points are evenly spaced; 56 points are 6.43° apart.
            var ang = i * Mathf.PI * 2 / points;
            var ray = at + new Vector3(Mathf.Cos(ang) * r, 0, Mathf.Sin(ang) * r);
            var h = surf.Height(ray);
            // Each point follows the ground under it, using the centre's height where the surface
            // gives NaN, and sits 0.14 m above.
            ray.y = (float.IsNaN(h) ? at.y : h) + 0.14f;
            l.SetPosition(i, ray);
        }
    }

    private void DrawRim()
    {
        if (rim == null) return;
        Circle(rim, transform.position, ct.Radius, surf, 72);
        Paint(rim, Ice, 0.3f, 0.07f);
    }

    private void Update()
    {
        // Nothing animates until Start has run and the target's network view is valid.
        if (!ready || ct == null || ct.View == null || !ct.View.IsValid()) return;
        var age = (float)(Now - ct.Born);
        if (!landed)
        {
            var k = Mathf.Clamp01(age / Fall);
            // Eases in: at k = 0.5 the rig is still 0.875 of the way up, and it touches down at k
            // = 1.
            rig.localPosition = Vector3.up * (sky * (1 - k * k * k));
            if (rim != null)
            {
                // The rim shrinks from 1.5 times the target radius down to the foot while the bell
                // falls.
                Circle(rim, transform.position, Mathf.Lerp(ct.Radius * 1.5f, FootRadius, k), surf);
                Paint(rim, Ice, 0.25f + 0.5f * k, 0.1f);
            }
            if (beam != null)
            {
                beam.positionCount = 2;
                beam.SetPosition(0, transform.position + Vector3.up * sky);
                beam.SetPosition(1, rig.position + Vector3.up * 2f);
                Paint(beam, Ice, 0.4f * (1 - k), 0.5f);
            }
            if (k >= 1) Land();
            return;
        }

        // On the ground.
        var since = Time.time - landedAt;
        // For the first 0.35 s after landing the rig dips along a half sine, at most 0.16 m at
        // 0.175 s.
        rig.localPosition = since < SlabHeight
            ? Vector3.down * (0.16f * Mathf.Sin(since / SlabHeight * Mathf.PI))
            : Vector3.zero;

        // The pivot swings after a strike and settles.
        var since2 = Time.time - swingAt;
        if (pivot != null)
            pivot.localRotation = Quaternion.Euler(since2 < 4f
                ? 15f * swingPower * Mathf.Exp(-since2 * 1.15f) * Mathf.Sin(since2 * 7.5f) : 0f, 0f, 0f);

        var left = Bells.Left(ct);
        var warn = Tunables.Of("bell.warn");
        var low = left <= warn;
        var flash = Mathf.Exp(-(Time.time - glowAt) * 3.5f);
        var pulse = 0.24f + 0.08f * Mathf.Sin(Time.time * 2.2f);
        // Below the warning time the pulse quickens, from 6 rad/s at left = warn to 14 rad/s at
        // left = 0.
        var warned = low ? 0.5f + 0.5f * Mathf.Sin(Time.time * (6f + 8f * (1f - left / Mathf.Max(0.1f, warn)))) : 0f;
        var col = low ? Color.Lerp(Ice, Warn, 0.75f) : Ice;

        foreach (var m in glow)
            m.SetColor("_EmissionColor", col * (pulse + flash * 2.2f + warned * FootRadius));
        if (lamp != null) lamp.intensity = flash * 1.6f + warned * 0.7f;
        if (rim != null) Paint(rim, col, low ? 0.2f + 0.5f * warned : 0.26f + 0.5f * flash, 0.07f + 0.05f * flash);

        // In its last moments it sinks into the ground instead of just vanishing.
        if (left < 0.8f) rig.localPosition = Vector3.down * (4.8f * Mathf.Pow(1 - left / 0.8f, 2));

        // The frost rings.
        for (var i = 0; i < rings.Length; i++)
        {
            var r = rings[i];
            if (r == null || !r.enabled) continue;
            var speed = Mathf.Max(1f, Tunables.Of("bell.wave-speed"));
            var m = Time.time - ringAt[i];
            // The front moves at the wave speed, at least 1 m/s. g turns positive once the front
            // reaches the ring's radius.
            var front = m * speed;
            // Each ring grows to its radius, then widens and fades for 0.28 s.
            var g = m - ringR[i] / speed;
            if (g > 0.28f) { r.enabled = false; continue; }
            // Example: with radius 10 and speed 20 the front arrives at 0.5 s. The ring then
            // widens 2 m/s and fades until 0.78 s, when it is switched off.
            Circle(r, transform.position, Mathf.Min(front, ringR[i]) + Mathf.Max(0, g) * 2f, surf);
            var a = g > 0 ? 1f - g / 0.28f : 1f;
            // Width thins from 0.2 to 0.09 as the front nears the radius.
            Paint(r, Ice, 0.6f * a, Mathf.Lerp(0.2f, 0.09f, Mathf.Clamp01(front / Mathf.Max(0.5f, ringR[i]))));
        }
    }

    private void Land()
    {
        landed = true;
        landedAt = Time.time;
        rig.localPosition = Vector3.zero;
        Wake();
        if (beam != null) beam.enabled = false;
        DrawRim();
        glowAt = Time.time;
        swingAt = Time.time;
        swingPower = 0.45f;
        WaveFx.Local(WaveFx.Cue.BellLand, transform.position + Vector3.up * 0.2f, Vector3.up, 0.9f);
        // The landing toll also sets tollAt, so a strike within the toll gap after landing swings
        // at half power and makes no sound.
        Toll(0.55f);
    }

    // A strike: swing, glow and a frost ring; it tolls only once the toll gap has passed.
    public void Ring(float radius)
    {
        if (!ready) return;
        // Only a strike at least the toll gap after the last toll swings fully and sounds.
        var first = Time.time - tollAt >= Mathf.Max(0.1f, Tunables.Of("bell.toll-gap"));
        swingAt = Time.time;
        swingPower = first ? 1f : 0.5f;
        glowAt = Time.time;
        var r = rings[nextRing];
        if (r != null)
        {
            r.enabled = true;
            ringAt[nextRing] = Time.time;
            ringR[nextRing] = radius;
        }
        // A fourth strike reuses ring 0 and restarts it.
        nextRing = (nextRing + 1) % rings.Length;
        if (first) Toll(1f);
    }

    private void Toll(float power)
    {
        tollAt = Time.time;
        // The bell's own sound, or a metal clang where it is missing.
        var hit = WaveFx.Resolve("sfx_fader_bell") ?? WaveFx.Resolve("sfx_metal_shield_blocked");
        if (hit == null) return;
        // The previous voice fades rather than stops.
        if (voice != null)
            foreach (var s in voice.GetComponentsInChildren<ZSFX>(true)) s.FadeOut();
        // Example: bell.volume 1 at the landing power of 0.55 gives 0.55 for the main voice and
        // 0.1925 for the lower one.
        var vol = Mathf.Max(0f, Tunables.Of("bell.volume")) * power;
        var pitch = Mathf.Max(0.1f, Tunables.Of("bell.pitch"));
        // a second, lower and quieter voice under the first
        voice = Voice(hit, pitch, vol);
        Voice(hit, pitch * 0.75f, vol * 0.35f);
    }

    private GameObject Voice(GameObject prefab, float pitch, float vol)
    {
        // Played 2 m above the bell's base; with no effect there is no voice to keep.
        var effect = Fx.Local(prefab, transform.position + Vector3.up * 2.0f, Quaternion.identity);
        if (effect == null) return null;
        foreach (var s in effect.GetComponentsInChildren<ZSFX>(true))
        {
            // Scales the volume the prefab already has rather than replacing it.
            s.SetVolumeModifier(s.GetVolumeModifier() * vol);
            s.SetPitchModifier(pitch);
        }
        // Heard no further than 60 m.
        foreach (var a in effect.GetComponentsInChildren<AudioSource>(true)) a.maxDistance = Mathf.Min(a.maxDistance, 60f);
        return effect;
    }
}
