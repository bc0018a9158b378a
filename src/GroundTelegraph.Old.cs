/*
 * Draws pooled danger markers whose mesh is draped over the terrain or floor under a point. The
 * static factories take a marker from the spare stack or build a new GameObject with its own
 * dynamic mesh, reset its timing and colour, drape it with GroundSurface, add it to the living
 * list and paint it. Each frame LateUpdate moves auras with their owner and calls Paint, which
 * turns the time since birth into shader values in one shared property block. When Paint reports
 * the marker finished, Release hides it and pushes it back for reuse. Shared must succeed before
 * any marker exists, because it also creates the property block and shader ids that Paint writes.
 */
using System.Collections.Generic;
using System.IO;
using PassiveTree.UI;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree;

/// <summary>
/// A danger marker drawn on the ground: a wind-up ring that fills before a hit, a lingering zone,
/// or an aura that follows its owner.
/// </summary>
public sealed class GroundTelegraph : MonoBehaviour
{
    public const string ShaderPath = "Assets/PT/Shaders/PoVGroundDanger.shader";
    /// <summary>Raised above the ground so the mesh does not flicker into it.</summary>
    private const float Lift = 0.05f;

    /// <summary>
    /// Target grid spacing for Drape: a radius of 2 gives 4 / 0.42 = 9.52, rounded up to 10 cells
    /// per side.
    /// </summary>
    private const float Cell = 0.42f;

    /// <summary>
    /// Seconds the wind-up ring flashes and fades after it lands; after that Paint reports it
    /// finished.
    /// </summary>
    private const float FlashFor = 0.45f;

    /// <summary>
    /// Seconds over which a wind-up's opacity rises from 0 to 1.
    /// </summary>
    private const float FadeIn = 0.12f;

    /// <summary>
    /// A horizontal move beyond RedrapeFar, or a height change over 0.4, rebuilds the mesh; an aura
    /// also rebuilds after a move beyond RedrapeNear, but at most once per RedrapeEvery seconds.
    /// </summary>
    private const float RedrapeFar = 0.6f;
    private const float RedrapeEvery = 0.2f;
    private const float RedrapeNear = 0.12f;

    private enum Kind { Windup, Zone, Aura }

    private static Material material;
    /// <summary>
    /// Set on the first read of Shared, so a failed load is not retried and Shared keeps returning
    /// null.
    /// </summary>
    private static bool asked;

    /// <summary>
    /// One block serves every marker; Paint clears and refills it before each SetPropertyBlock
    /// call.
    /// </summary>
    private static MaterialPropertyBlock block;
    private static int idColor, idProgress, idOpacity, idMist, idFill, idFlash, idSeed, idRunes;
    private static int idPull;

    private static readonly Color[] tones =
    {
        Hex(0xE8BD70), Hex(0xFF8A3C), Hex(0x7FC9FF),
        Hex(0xDCDCFF), Hex(0x96D45A), Hex(0xE6F7FF),
    };

    private Kind kind;
    private float radius;
    /// <summary>
    /// Seconds of a wind-up or zone; an aura is given float.MaxValue so it never runs out.
    /// </summary>
    private float life;
    /// <summary>
    /// Time.time minus any elapsed seconds, so a marker can start partway through its phase.
    /// </summary>
    private float born;
    private float seed;
    private Color tone;
    /// <summary>
    /// Below zero while not fading; otherwise the Time.time at which FadeOut began.
    /// </summary>
    private float fadeFrom = -1f;
    private Transform follow;
    private Character followed;
    /// <summary>
    /// The point the mesh was last built for; MoveTo and Follow measure moves from here.
    /// </summary>
    private Vector3 drapedAt;
    private float nextDrape;
    /// <summary>
    /// Sent to the shader as _DepthPull; Drape sets it by biome.
    /// </summary>
    private float pull = 0.12f;
    private GlowKind? glow;

    private Mesh mesh;
    private MeshRenderer skin;
    private Vector3[] verts;
    private Vector2[] uvs;
    private readonly List<int> tris = new List<int>();

    /// <summary>
    /// Splits a 24-bit value into bytes: 0x102030 gives 16/255, 32/255 and 48/255, with alpha 1.
    /// </summary>
    private static Color Hex(int rgb) => new Color(((rgb >> 16) & 255) / 255f,
        ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);

    /// <summary>The colour of a danger theme.</summary>
    public static Color Tone(DangerTheme theme) => tones[Mathf.Clamp((int)theme, 0, tones.Length - 1)];

    /// <summary>Number of markers currently shown.</summary>
    public static int Living => living.Count;
    /// <summary>
    /// Released markers wait here inactive; active ones are in living. Release moves a marker from
    /// living to spare, and OnDestroy only removes it from living.
    /// </summary>
    private static readonly Stack<GroundTelegraph> spare = new Stack<GroundTelegraph>();
    private static readonly List<GroundTelegraph> living = new List<GroundTelegraph>();
    public static IReadOnlyList<GroundTelegraph> All => living;

    public float Radius => radius;
    public Mesh Mesh => mesh;
    public float Progress { get; private set; }

    public bool IsZone => kind != Kind.Windup;
    /// <summary>
    /// Returns null once the marker is hidden or fading, even if an owner is still set.
    /// </summary>
    public Character Follows => gameObject.activeSelf && fadeFrom < 0f ? followed : null;
    public int Triangles => tris.Count / 3;
    public int Cells { get; private set; }

    /// <summary>The shared material of all markers, or null when the shader or its textures are missing.</summary>
    public static Material Shared
    {
        get
        {
            if (asked) return material;
            asked = true;
            // Without a renderer no material is made, and because asked is already set, no marker
            // can ever be created.
            if (Env.Headless) return null;

            var shader = Bundles.Shader(ShaderPath, "PoV/GroundDanger");
            if (shader == null || !shader.isSupported)
            {
                Plugin.Log?.LogWarning(
                    "[Предупреждения] шейдера PoV/GroundDanger нет или он не поддержан - метки на земле прежние");
                return null;
            }

            Texture2D ring = Texture("danger-rune-ring");
            Texture2D mist = Texture("danger-mist");
            if (ring == null || mist == null)
            {
                Plugin.Log?.LogWarning("[Предупреждения] нет картинок кольца/дымки");
                return null;
            }

#pragma warning disable CA2000
            material = new Material(shader) { name = "PT_GroundDanger" };
            material.SetTexture("_RingTex", ring);
            material.SetTexture("_MistTex", mist);
#pragma warning restore CA2000

            // The block and ids are set only on this success path, which Paint relies on.
            block = new MaterialPropertyBlock();
            idColor = Shader.PropertyToID("_Color");
            idProgress = Shader.PropertyToID("_Progress");
            idOpacity = Shader.PropertyToID("_Opacity");
            idMist = Shader.PropertyToID("_MistOpacity");
            idFill = Shader.PropertyToID("_Fill");
            idFlash = Shader.PropertyToID("_Flash");
            idSeed = Shader.PropertyToID("_Seed");
            idRunes = Shader.PropertyToID("_RuneOpacity");
            idPull = Shader.PropertyToID("_DepthPull");
            return material;
        }
    }

    /// <summary>Loads an embedded PNG into a mipmapped texture.</summary>
    private static Texture2D Texture(string name)
    {
        using Stream s = typeof(GroundTelegraph).Assembly.GetManifestResourceStream(
            "PassiveTree.telegraph." + name + ".png");
        // A missing resource yields null, which makes Shared give up.
        if (s == null) return null;
        var raw = new byte[s.Length];
        // Read may return fewer bytes than asked, so this loops until the buffer is full or the
        // stream ends.
        for (var off = 0; off < raw.Length;)
        {
            var more = s.Read(raw, off, raw.Length - off);
            if (more <= 0) break;
            off += more;
        }

        // A 2x2 placeholder without mipmaps that LoadPng fills; its pixels are then copied into a
        // mipmapped texture of the decoded size.
        var source = new Texture2D(2, 2, TextureFormat.RGBA32, false, true)
        {
            name = "PT_" + name + "_raw",
        };
        if (!UiKit.LoadPng(source, raw, false))
        {
            Object.Destroy(source);
            return null;
        }

        var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, true)
        {
            name = "PT_" + name,
        };
        tex.SetPixels32(source.GetPixels32());
        Object.Destroy(source);

        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        // Builds the mip chain and drops the CPU copy, so the texture can no longer be read back.
        tex.Apply(true, true);
        Object.DontDestroyOnLoad(tex);
        return tex;
    }

    /// <summary>A ring that fills over the given seconds and flashes when it lands.</summary>
    public static GroundTelegraph Windup(Vector3 at, float radius, float seconds, DangerTheme theme,
        float elapsed = 0f, GlowKind? glow = null) =>
        Take(Kind.Windup, at, radius, seconds, theme, elapsed, glow);

    /// <summary>A filled area that lasts the given seconds.</summary>
    public static GroundTelegraph Zone(Vector3 at, float radius, float seconds, DangerTheme theme,
        float elapsed = 0f, GlowKind? glow = null) =>
        Take(Kind.Zone, at, radius, seconds, theme, elapsed, glow);

    /// <summary>An area that follows its owner until the owner is gone or dead.</summary>
    public static GroundTelegraph Aura(Character owner, float radius, DangerTheme theme, GlowKind? glow = null)
    {
        if (owner == null) return null;
        GroundTelegraph t = Take(Kind.Aura, owner.transform.position, radius, float.MaxValue, theme, glow: glow);
        if (t == null) return null;
        t.follow = owner.transform;
        t.followed = owner;
        return t;
    }

    private static GroundTelegraph Take(Kind kind, Vector3 at, float radius, float seconds,
        DangerTheme theme, float elapsed, GlowKind? glow)
    {
        // A radius no larger than the lift returns null, as does a missing material, so callers
        // must check for null.
        if (Shared == null || radius <= Lift) return null;
        GroundTelegraph t = null;
        while (spare.Count > 0 && t == null) t = spare.Pop();
        if (t == null)
        {
            var go = new GameObject("PT_GroundDanger");
            Object.DontDestroyOnLoad(go);
            t = go.AddComponent<GroundTelegraph>();
            t.mesh = new Mesh { name = "PT_GroundDanger" };
            t.mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = t.mesh;
            t.skin = go.AddComponent<MeshRenderer>();
            t.skin.sharedMaterial = material;
            t.skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            t.skin.receiveShadows = false;
            t.skin.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            t.skin.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        }

        t.kind = kind;
        t.radius = radius;
        // The life is at least Lift, which keeps the phase divisions in Paint away from zero.
        t.life = Mathf.Max(Lift, seconds);
        // With seconds 2 and elapsed 0.5, born is half a second ago and the first Paint shows
        // progress 0.25.
        t.born = Time.time - Mathf.Clamp(elapsed, 0f, t.life);
        t.tone = Tone(theme);
        t.seed = Random.Range(0f, 100f);
        t.fadeFrom = -1f;
        t.follow = null;
        t.followed = null;
        t.glow = glow;
        t.gameObject.SetActive(true);
        t.Drape(at);
        living.Add(t);
        t.Paint();
        return t;
    }

    /// <summary>Hides the marker and returns it to the pool.</summary>
    public void Release()
    {
        // A hidden marker has already been released; returning here keeps it from entering the
        // pool twice.
        if (!gameObject.activeSelf) return;
        living.Remove(this);
        follow = null;
        followed = null;
        gameObject.SetActive(false);
        spare.Push(this);
    }

    /// <summary>Changes the marker's colour.</summary>
    public void Tint(Color c)
    {
        tone = c;
        if (gameObject.activeSelf) Paint();
    }

    /// <summary>Moves the marker; a far move or a change in height drapes it anew.</summary>
    public void MoveTo(Vector3 at)
    {
        if (!gameObject.activeSelf || float.IsNaN(at.x)) return;
        Vector3 step = at - drapedAt;
        step.y = 0f;
        // Small moves only slide the transform at its old height, so the mesh keeps the shape of
        // the ground it was draped on.
        if (step.sqrMagnitude > RedrapeFar * RedrapeFar || Mathf.Abs(at.y - drapedAt.y) > 0.4f)
        {
            Drape(at);
            return;
        }

        transform.position = new Vector3(at.x, transform.position.y, at.z);
    }

    /// <summary>Starts fading the marker out.</summary>
    public void FadeOut()
    {
        if (fadeFrom < 0f) fadeFrom = Time.time;
    }

    private void OnDestroy()
    {
        living.Remove(this);
        if (mesh != null) Object.Destroy(mesh);
    }

    /* Builds a grid mesh that follows the ground under the marker, leaving out cells outside the
     * circle and triangles that span too great a height. */
    private void Drape(Vector3 at)
    {
        // Vertex heights are stored relative to the surface's reference height, which becomes the
        // transform's height.
        GroundSurface surface = GroundSurface.At(at);
        Vector3 root = new Vector3(at.x, surface.Reference, at.z);
        transform.SetPositionAndRotation(root, Quaternion.identity);
        drapedAt = at;
        WorldGenerator world = WorldGenerator.instance;
        Heightmap.Biome biome = world != null
            ? world.GetBiome(root.x, root.z, 0.02f, false)
            : Heightmap.Biome.Meadows;
        pull = biome == Heightmap.Biome.Mountain || biome == Heightmap.Biome.DeepNorth ? 0.4f : 0.03f;
        // Radius 10 asks for 20 / 0.42 = 47.6, so 48 cells, clamped to 40, or to 22 for an aura;
        // the step is then 20 / 40 = 0.5.
        int side = Mathf.Clamp(Mathf.CeilToInt(radius * 2f / Cell), 8,
            kind == Kind.Aura ? 22 : 40);
        int count = (side + 1) * (side + 1);
        // The arrays are reused when the grid size is unchanged.
        if (verts == null || verts.Length != count)
        {
            verts = new Vector3[count];
            uvs = new Vector2[count];
        }

        float step = radius * 2f / side;
        for (var row = 0; row <= side; row++)
        {
            for (var col = 0; col <= side; col++)
            {
                var i = row * (side + 1) + col;
                var dx = -radius + col * step;
                var dz = -radius + row * step;
                float y = surface.Height(root + new Vector3(dx, 0f, dz));
                // NaN marks a point without ground so Tri can drop every triangle touching it.
                verts[i] = new Vector3(dx, float.IsNaN(y) ? float.NaN : y - root.y + Lift, dz);
                uvs[i] = new Vector2((float)col / side, (float)row / side);
            }
        }

        // With a step of 0.5 the triangles may span up to 1.05 in height.
        float spread = step * 1.7f + 0.2f;
        // A cell is kept when its centre lies within the radius plus one and a half steps, so the
        // grid reaches slightly past the circle.
        float rim = (radius + step * 1.5f) * (radius + step * 1.5f);
        tris.Clear();
        var kept = 0;
        for (var row = 0; row < side; row++)
        {
            for (var col = 0; col < side; col++)
            {
                var a = row * (side + 1) + col;
                var b = a + 1;
                var c = a + side + 1;
                var d = c + 1;
                float cx = -radius + (col + 0.5f) * step;
                float cz = -radius + (row + 0.5f) * step;
                if (cx * cx + cz * cz > rim) continue;
                // Cells counts cells inside the rim even when Tri drops both of their triangles.
                kept++;
                Tri(a, c, b, spread);
                Tri(b, c, d, spread);
            }
        }

        Cells = kept;

        // Only vertices used by no triangle can still be NaN here, so setting them to zero keeps
        // the bounds finite without changing what is drawn.
        for (var i = 0; i < verts.Length; i++)
        {
            if (float.IsNaN(verts[i].y)) verts[i].y = 0f;
        }

        // Clearing first lets the new vertex count differ from the old triangle indices.
        mesh.Clear();
        mesh.vertices = verts;
        mesh.uv = uvs;
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
    }

    /// <summary>Adds a triangle when all three corners have ground and differ in height by no more
    /// than the spread.</summary>
    private void Tri(int a, int b, int c, float spread)
    {
        float ya = verts[a].y;
        float yb = verts[b].y;
        float yc = verts[c].y;
        if (float.IsNaN(ya) || float.IsNaN(yb) || float.IsNaN(yc)) return;
        // Triangles whose corners differ in height by more than the spread are left out.
        if (Mathf.Max(ya, Mathf.Max(yb, yc)) - Mathf.Min(ya, Mathf.Min(yb, yc)) > spread) return;
        tris.Add(a);
        tris.Add(b);
        tris.Add(c);
    }

    private void LateUpdate()
    {
        // While CreatureRarity is not working, zones and auras are released at once, while
        // wind-ups run on.
        if (!CreatureRarity.Working && kind != Kind.Windup)
        {
            Release();
            return;
        }

        if (kind == Kind.Aura)
        {
            // A lost or dead owner starts a fade instead of an immediate release, so the aura
            // disappears over 0.35 seconds.
            if (follow == null || followed == null || followed.IsDead()) FadeOut();
            else Follow();
        }

        if (!Paint()) Release();
    }

    private void Follow()
    {
        Vector3 at = follow.position;
        Vector3 step = at - drapedAt;
        step.y = 0f;
        // Besides large moves, a small move triggers a rebuild once the RedrapeEvery interval has
        // passed.
        if (step.sqrMagnitude > RedrapeFar * RedrapeFar || Mathf.Abs(at.y - drapedAt.y) > 0.4f
            || Time.time >= nextDrape && step.sqrMagnitude > RedrapeNear * RedrapeNear)
        {
            Drape(at);
            nextDrape = Time.time + RedrapeEvery;
            return;
        }

        Vector3 here = transform.position;
        var surface = GroundSurface.At(at);
        float wanted = surface.Reference;
        if (float.IsNaN(wanted)) wanted = here.y;
        // Each frame closes 1 - exp(-18 dt) of the height gap; at 60 frames a second that is about
        // 26 percent, whatever the frame rate.
        wanted = Mathf.Lerp(here.y, wanted, 1f - Mathf.Exp(-18f * Time.deltaTime));
        transform.position = new Vector3(at.x, wanted, at.z);
    }

    /* Sets the shader values for the current phase; false once the marker is done. */
    private bool Paint()
    {
        float phase = Time.time - born;
        float opacity = 1f, progress = 0f, fill = 0f, flash = 0f;
        float mist = 0.18f, runes = 0.72f;
        switch (kind)
        {
            case Kind.Windup:
                if (phase < life)
                {
                    // With life 2 and phase 1, progress is 0.5 and opacity is already 1, as FadeIn
                    // has passed.
                    progress = phase / life;
                    opacity = Mathf.Clamp01(phase / FadeIn);
                }
                else
                {
                    /* After the wind-up the ring flashes and fades. */
                    float u = (phase - life) / FlashFor;
                    if (u >= 1f) return false;
                    progress = 1f;
                    flash = 1f - u;
                    opacity = 1f - u * u;
                }

                break;

            case Kind.Zone:
                if (phase >= life) return false;
                fill = 1f;
                progress = 0f;
                mist = 0.30f;
                // A zone fades in over 0.25 seconds and out over its last 1.2; with life 3 at
                // phase 2.4, opacity is 0.6 / 1.2 = 0.5.
                opacity = Mathf.Clamp01(phase / 0.25f)
                          * Mathf.Clamp01((life - phase) / 1.2f);
                break;

            case Kind.Aura:
                fill = 0.7f;
                mist = 0.24f;
                runes = 0.55f;
                // An aura reaches at most 0.85 opacity, after 0.4 seconds.
                opacity = Mathf.Clamp01(phase / 0.4f) * 0.85f;
                break;
        }

        if (fadeFrom >= 0f)
        {
            // The fade multiplies whatever the phase gave and ends the marker after 0.35 seconds.
            float away = (Time.time - fadeFrom) / 0.35f;
            if (away >= 1f) return false;
            opacity *= 1f - away;
        }

        Progress = progress;
        Color paint = tone;
        if (glow.HasValue)
        {
            // The glint scales the colour, runes and flash directly, and opacity and mist through
            // ModGlow.Opacity.
            float glint = ModGlow.Of(transform.position, glow.Value, radius, opacity);
            paint = new Color(tone.r * glint, tone.g * glint, tone.b * glint, tone.a);
            opacity *= ModGlow.Opacity(glint);
            mist *= ModGlow.Opacity(glint);
            runes *= glint;
            flash *= glint;
        }

        // Clearing drops the values left by the previous marker painted with the shared block.
        block.Clear();
        block.SetColor(idColor, paint);
        block.SetFloat(idProgress, progress);
        block.SetFloat(idOpacity, opacity);
        block.SetFloat(idMist, mist);
        block.SetFloat(idFill, fill);
        block.SetFloat(idFlash, flash);
        block.SetFloat(idSeed, seed);
        block.SetFloat(idRunes, runes);
        block.SetFloat(idPull, pull);
        skin.SetPropertyBlock(block);
        return true;
    }
}
