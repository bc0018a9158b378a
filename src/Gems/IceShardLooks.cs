/*
 * Builds two hidden template prefabs when the network scene wakes: an ice-shard projectile copied
 * from the game's staff projectile, and a shattering hit copied from the game's ice-shard hit.
 * Both reuse the first mesh-particle icicle found in the icicle destruction effect, with two
 * emissive copies of its material. The projectile's visual becomes that icicle, fitted to a fixed
 * length and slimness and spun about one axis, and its hit effect points at the remade hit. The
 * hit's mesh particles become icicle splinters at their old size, and its smoke is shrunk, tinted
 * and faded. The order mesh, hit, shard matters, since each step needs the one before.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems;

public static class IceShardLooks
{
    // The shard's icicle mesh is taken from the named prefab fx_icicle_destruction.
    public const string ShardId = "PoV_IceShards_Shard";
    public const string HitId = "PoV_IceShards_Hit";

    // Emission colours of the shard and splinter materials, and the hit's mist tint.
    private static readonly Color Glow = new Color(0.10f, 0.32f, 0.55f, 1f);
    private static readonly Color SplinterGlow = new Color(0.18f, 0.50f, 0.85f, 1f);
    private static readonly Color Mist = new Color(0.62f, 0.85f, 1f, 1f);

    private const string ProjectileDonor = "staff_iceshard_projectile";
    private const string HitDonor = "fx_iceshard_hit";
    private const string IceDonor = "fx_icicle_destruction";

    private const float Length = 0.75f;   // metres
    private const float Slim = 0.80f;     // of its own thickness, crosswise
    private const float Spin = 300f;      // degrees/s about its own axis

    public static GameObject Shard { get; private set; }

    /// <summary>
    /// The built hit template; it must exist before MakeShard runs so the projectile's hit effect
    /// can point at it.
    /// </summary>
    private static GameObject hit;
    /// <summary>
    /// An inactive, persistent parent for the templates, so their copies start inactive in the
    /// hierarchy.
    /// </summary>
    private static Transform shelf;

    private static Mesh iceMesh;
    private static Material glass, splinters;

    // ---------------------------------------------------------------
    // The ice's own look
    // ---------------------------------------------------------------
    private static void Ice(ZNetScene scene)
    {
        var donor = scene.GetPrefab(IceDonor);
        if (donor == null) { Plugin.Log?.LogWarning("[IceShards] look: no " + IceDonor); return; }
        // Only the first renderer drawing mesh particles with both a mesh and a material is used;
        // if none qualifies, iceMesh stays null and nothing else is built this time.
        foreach (var pr in donor.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (pr.renderMode != ParticleSystemRenderMode.Mesh || pr.mesh == null
                || pr.sharedMaterial == null) continue;
            iceMesh = pr.mesh;
            glass = Glass(pr.sharedMaterial, "PoV_IceShard_glass", Glow);
            splinters = Glass(pr.sharedMaterial, "PoV_IceShard_splinter", SplinterGlow);
            return;
        }
        Plugin.Log?.LogWarning("[IceShards] look: no icicle mesh in " + IceDonor);
    }

    private static Material Glass(Material from, string name, Color glow)
    {
        // Constructing from the donor material makes a copy, so the game's own icicle material
        // keeps its look; emission is set only where the shader has the property.
        var m = new Material(from) { name = name };
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", glow);
        }
        return m;
    }

    /// <summary>
    /// The staff's projectile, remade: its own meshes removed and an icicle, lengthened and
    /// narrowed, set as the visual, spinning about its own axis. Its hit effect is swapped
    /// for the remade hit.
    /// </summary>
    private static GameObject MakeShard(ZNetScene scene)
    {
        var donor = scene.GetPrefab(ProjectileDonor);
        if (donor == null || donor.GetComponent<Projectile>() == null)
        {
            Plugin.Log?.LogWarning("[IceShards] look: no " + ProjectileDonor);
            return null;
        }
        if (iceMesh == null) return null;

        // Parented under the inactive shelf, so this copy is inactive in the hierarchy.
        var shard = Object.Instantiate(donor, shelf, false);
        shard.name = ShardId;

        var proj = shard.GetComponent<Projectile>();

        // Every child object holding a mesh filter is removed at once, along with its children, so
        // the donor's meshes are gone before the new visual is added; a filter on the root object
        // is kept.
        foreach (var mf in shard.GetComponentsInChildren<MeshFilter>(true))
            if (mf.gameObject != shard)
                Object.DestroyImmediate(mf.gameObject);

        var visual = new GameObject("visual");
        visual.layer = shard.layer;
        visual.transform.SetParent(shard.transform, false);

        var ice = new GameObject("ice") { layer = shard.layer };
        ice.transform.SetParent(visual.transform, false);
        ice.AddComponent<MeshFilter>().sharedMesh = iceMesh;
        var r = ice.AddComponent<MeshRenderer>();
        r.sharedMaterial = glass;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        Fit(ice.transform, iceMesh, Length, Slim);

        // the visual spins about one axis only
        proj.m_visual = visual;
        // Only the Z rate is set, so the icicle turns about its length, which Fit has laid along
        // local forward.
        proj.m_rotateVisual = 0f;
        proj.m_rotateVisualY = 0f;
        proj.m_rotateVisualZ = Spin;

        // Hit effects are matched by the donor hit's prefab name and swapped for the remade hit;
        // if no hit was built, the donor's hit stays.
        if (proj.m_hitEffects?.m_effectPrefabs != null && hit != null)
            foreach (var eff in proj.m_hitEffects.m_effectPrefabs)
                if (eff != null && eff.m_prefab != null && eff.m_prefab.name == HitDonor)
                    eff.m_prefab = hit;

        return shard;
    }

    /// <summary>
    /// Lays the mesh's longest axis forward, point first, at the given length and slimness.
    /// </summary>
    private static void Fit(Transform t, Mesh mesh, float length, float slim)
    {
        var b = mesh.bounds;
        var s = b.size;
        // Picks the longest bounds axis, preferring x, then y, on ties; a size of 0.2, 1.0, 0.3
        // picks y, which is then rotated onto forward.
        int ax = s.x >= s.y && s.x >= s.z ? 0 : s.y >= s.z ? 1 : 2;
        var along = ax == 0 ? Vector3.right : ax == 1 ? Vector3.up : Vector3.forward;
        var rot = Quaternion.FromToRotation(along, Vector3.forward);
        // If the narrow end is at the low end, that end would face backward after the rotation, so
        // a half turn about up brings it to the front.
        if (TipAtMin(mesh, ax, b))
            rot = Quaternion.AngleAxis(180f, Vector3.up) * rot;
        // Continuing the example, k is 0.75 over 1.0, so the long axis scales by 0.75 and the
        // other two by 0.75 times 0.8, which is 0.6. The 0.01 floor keeps a flat mesh from causing
        // a division by zero.
        float k = length / Mathf.Max(0.01f, s[ax]);
        var scale = Vector3.one * (k * slim);
        scale[ax] = k;
        t.localRotation = rot;
        t.localScale = scale;
        // Offsets by the rotated, scaled bounds centre, so the middle of the mesh sits on the
        // visual's pivot.
        t.localPosition = -(rot * Vector3.Scale(b.center, scale));
    }

    /// <summary>
    /// Whether the point sits at the low end of its long axis - read from the mesh itself.
    /// </summary>
    private static bool TipAtMin(Mesh mesh, int ax, Bounds b)
    {
        try
        {
            // A mesh that is not readable from script gives no vertices to inspect, so no flip is
            // made.
            if (!mesh.isReadable) return false;
            var verts = mesh.vertices;
            float min = b.min[ax], max = b.max[ax];
            // Compares the widest cross-section within the last fifth of the length at each end;
            // widths of 0.02 at the low end and 0.1 at the high end mean the point is at the low
            // end.
            float window = (max - min) * 0.2f;
            float nearMin = 0, nearMax = 0;
            int a1 = (ax + 1) % 3, a2 = (ax + 2) % 3;
            foreach (var v in verts)
            {
                float across = new Vector2(v[a1] - b.center[a1], v[a2] - b.center[a2]).magnitude;
                if (v[ax] <= min + window) nearMin = Mathf.Max(nearMin, across);
                if (v[ax] >= max - window) nearMax = Mathf.Max(nearMax, across);
            }
            // Equal widths, including a mesh with no vertices, count as not at the low end.
            return nearMin < nearMax;
        }
        catch (System.Exception e)
        {
            LogOnce.Say("[IceShards]", "tip: " + e.Message, false);
            return false;
        }
    }

    // ---------------------------------------------------------------
    // The break
    // ---------------------------------------------------------------
    // The game's ice shard hit, with its mesh particles turned into icicle
    // splinters and its smoke made smaller, tinted and fainter.
    private static GameObject MakeHit(ZNetScene scene)
    {
        var donor = scene.GetPrefab(HitDonor);
        if (donor == null) { Plugin.Log?.LogWarning("[IceShards] look: no " + HitDonor); return null; }
        if (iceMesh == null) return null;

        var go = Object.Instantiate(donor, shelf, false);
        go.name = HitId;
        float shapeL = Longest(iceMesh.bounds.size);
        foreach (var pr in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            var part = pr.GetComponent<ParticleSystem>();
            if (part == null) continue;
            var m = part.main;
            var mat = pr.sharedMaterial;
            // An empty name, used when the material is missing, can never match the smoke test
            // below.
            var n = mat != null ? mat.name : "";
            if (pr.renderMode == ParticleSystemRenderMode.Mesh && pr.mesh != null)
            {
                // Ratio of the replaced mesh's longest side to the icicle's, used to scale the
                // start size; a 0.5 donor mesh and a 2.0 icicle give 0.25, so the splinter is
                // drawn about as long as the old mesh.
                float kj = Longest(pr.mesh.bounds.size) / Mathf.Max(0.01f, shapeL);
                pr.mesh = iceMesh;
                pr.sharedMaterial = splinters;
                // keep the splinters at the size of the mesh they replace
                if (m.startSize3D)
                {
                    m.startSizeX = Mul(m.startSizeX, kj);
                    m.startSizeY = Mul(m.startSizeY, kj);
                    m.startSizeZ = Mul(m.startSizeZ, kj);
                }
                else
                    m.startSize = Mul(m.startSize, kj);
            }
            else if (n.IndexOf("smoke", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Smoke is found by its material name and is drawn at 0.55 of its size, tinted to
                // the mist colour, with 0.45 of its alpha. Renderers that are neither mesh
                // particles nor smoke are left untouched.
                m.startSize = Mul(m.startSize, 0.55f);
                VanillaLook.Recolour(pr.gameObject, Mist, 1f);
                m.startColor = Fade(m.startColor, 0.45f);
            }
        }
        return go;
    }

    private static float Longest(Vector3 s)
        => Mathf.Max(s.x, Mathf.Max(s.y, s.z));

    private static ParticleSystem.MinMaxCurve Mul(ParticleSystem.MinMaxCurve c, float k)
    {
        switch (c.mode)
        {
            // Constant modes scale their values directly; curve modes scale the curve multiplier,
            // which scales every point on the curve.
            case ParticleSystemCurveMode.Constant: c.constant *= k; break;
            case ParticleSystemCurveMode.TwoConstants: c.constantMin *= k; c.constantMax *= k; break;
            default: c.curveMultiplier *= k; break;
        }
        return c;
    }

    private static ParticleSystem.MinMaxGradient Fade(ParticleSystem.MinMaxGradient g, float k)
    {
        // The local function works on a copy of the colour struct, so only the returned gradient
        // changes.
        Color F(Color c) { c.a *= k; return c; }
        switch (g.mode)
        {
            case ParticleSystemGradientMode.Color:
                return new ParticleSystem.MinMaxGradient(F(g.color));
            case ParticleSystemGradientMode.TwoColors:
                return new ParticleSystem.MinMaxGradient(F(g.colorMin), F(g.colorMax));
            // Gradient modes are returned unchanged and keep their full alpha.
            default:
                return g;
        }
    }

    // ---------------------------------------------------------------
    // Registration
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    private static class Register
    {
        /// <summary>
        /// Low priority makes this run after normal-priority postfixes on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ZNetScene __instance)
        {
            try
            {
                // The shelf is created once and kept across scene loads; later scene wakes reuse
                // it.
                if (shelf == null)
                {
                    var box = new GameObject("PoV_IceShards_Template");
                    box.SetActive(false);
                    Object.DontDestroyOnLoad(box);
                    shelf = box.transform;
                }
                // Each step runs only while its result is still missing, so a failed step is
                // retried on the next scene wake. iceMesh must come first, because both builders
                // return null without it.
                if (iceMesh == null) Ice(__instance);
                if (hit == null) hit = MakeHit(__instance);
                // Built templates are handed to Content.Prefab on every scene wake, not only when
                // they were just built.
                if (hit != null) Content.Prefab(hit);
                if (Shard == null) Shard = MakeShard(__instance);
                if (Shard != null) Content.Prefab(Shard);
            }
            catch (System.Exception e) { Plugin.Log?.LogWarning("[IceShards] look: " + e); }
        }
    }
}
