/*
 * Builds the Looking-Glass itself as a plain local GameObject: a shard-shaped pane of the mirror
 * shader under "glass", a band of far mist drawn only inside the reflection under "mist", and a
 * lamp under "light", with MirrorGlass, MirrorFloat, MirrorPassage and MirrorDwellers on the root.
 * The root is built inactive and switched on last, so MirrorGlass finds its material on enable and
 * MirrorFloat takes its ground point where the glass was placed. Regate swaps the pane for the
 * round one that fills the Great gate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

public static class MirrorBuild
{
    public const string ShaderPath = "Assets/PT/Shaders/PoVMirrorGlass.shader";

    /// <summary>Height of the pane's top above the root, in the root's space.</summary>
    public static float Top = 3f;
    /// <summary>The pane's middle in the root's space; the plane every MirrorGlass method uses.</summary>
    public static Vector3 Middle => new Vector3(0f, Top * 0.5f, 0f);
    /// <summary>
    /// The middle of the Great gate's ring in the gate's space (its `_target_found_red` sits
    /// 2.402 m up, see GreatPortal.GameRunes).
    /// </summary>
    public static readonly Vector3 GateMiddle = new Vector3(0f, 2.402f, 0f);
    /// <summary>
    /// Radius of the round glass inside the gate: the ring's opening, 0.9 m to each side at a
    /// standing player's height (GreatPortal.StepOut).
    /// </summary>
    const float GateRadius = 2.1f;

    /// <summary>
    /// Strength of the far mist, for materials made from now on; the «farmist» knob also pushes
    /// it into every live one in FarMistMats.
    /// </summary>
    public static float FarMistThick = 1f;
    public static readonly List<Material> FarMistMats = new List<Material>();

    static Shader glassShader, mistShader;
    static bool asked;
    static Mesh shard, round;

    /// <summary>
    /// A Looking-Glass standing at a spot and turned to a yaw, its front (+z) facing that way.
    /// Null when the mirror's shader is not in the bundle.
    /// </summary>
    public static GameObject Create(Vector3 at, float yaw)
    {
        if (!asked)
        {
            asked = true;
            glassShader = Bundles.Shader(ShaderPath, "PoV/MirrorGlass");
            if (glassShader != null && !glassShader.isSupported) glassShader = null;
            mistShader = Bundles.Shader("Assets/PT/Shaders/PoVMirrorMist.shader", "PoV/MirrorMist");
            if (mistShader != null && !mistShader.isSupported) mistShader = null;
            if (glassShader == null) Plugin.Log?.LogWarning("[Mirror] shader PoV/MirrorGlass missing or unsupported - no Looking-Glass");
        }
        if (glassShader == null) return null;

        GameObject root = new GameObject("PoV_LookingGlass");
        // Inactive until every part is set: MirrorGlass takes its material in OnEnable and
        // MirrorFloat its ground point in Awake.
        root.SetActive(false);
        root.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));

        GameObject pane = new GameObject("glass");
        pane.transform.SetParent(root.transform, false);
        pane.AddComponent<MeshFilter>().sharedMesh = Shard();
        MeshRenderer glassDraw = pane.AddComponent<MeshRenderer>();
        // Each glass owns its material: MirrorGlass binds its own texture to it and destroys it.
        glassDraw.sharedMaterial = new Material(glassShader) { name = "PoV_MirrorGlass" };
        glassDraw.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        glassDraw.receiveShadows = false;

        MirrorGlass glass = root.AddComponent<MirrorGlass>();
        glass.Glass = glassDraw;
        glass.LocalCentre = Middle;

        Renderer mist = FarMist(root.transform);
        if (mist != null) glass.OnlyInside.Add(mist);

        GameObject lit = new GameObject("light");
        lit.transform.SetParent(root.transform, false);
        lit.transform.localPosition = Middle + new Vector3(0f, 0f, 0.3f);
        Light lamp = lit.AddComponent<Light>();
        lamp.type = LightType.Point;
        lamp.color = MirrorBoss.Glow;
        lamp.range = 7.5f;
        lamp.intensity = 1.2f;
        lamp.shadows = LightShadows.None;

        root.AddComponent<MirrorFloat>();
        root.AddComponent<MirrorPassage>();
        root.AddComponent<MirrorDwellers>();
        root.SetActive(true);
        return root;
    }

    /// <summary>
    /// The far side's mist: slow puffs out in the reflected land, a particle system, so MirrorGlass
    /// draws it only inside the glass. Null without the mist shader.
    /// </summary>
    static Renderer FarMist(Transform root)
    {
        if (mistShader == null) return null;
        FarMistMats.RemoveAll(m => m == null);
        Material mat = new Material(mistShader) { name = "PoV_MirrorFarMist" };
        mat.SetFloat("_Strength", FarMistThick);
        FarMistMats.Add(mat);

        GameObject holder = new GameObject("mist");
        holder.transform.SetParent(root, false);
        holder.AddComponent<Owned>().Mat = mat;
        // Between the dwellers' far edge and the reflection's far plane, laid flat.
        float near = MirrorDwellers.Far, far = MirrorGlass.FarClip;
        holder.transform.localPosition = new Vector3(0f, 0.5f, (near + far) * 0.5f);
        holder.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
        holder.SetActive(false);
        ParticleSystem ps = holder.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = true;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 60;
        main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 11f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(4.5f, 8f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.62f, 0.7f, 0.78f, 0.16f), new Color(0.45f, 0.52f, 0.6f, 0.1f));
        var emission = ps.emission;
        emission.rateOverTime = 6f;
        var shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = (far - near) * 0.5f;
        shape.radiusThickness = 1f;
        var fade = ps.colorOverLifetime;
        fade.enabled = true;
        Gradient fold = new Gradient();
        fold.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
        fade.color = new ParticleSystem.MinMaxGradient(fold);

        ParticleSystemRenderer view = holder.GetComponent<ParticleSystemRenderer>();
        view.renderMode = ParticleSystemRenderMode.Billboard;
        view.sharedMaterial = mat;
        view.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        view.receiveShadows = false;
        // Off outside the reflection render; MirrorGlass switches it on only for that.
        view.enabled = false;
        holder.SetActive(true);
        return view;
    }

    /// <summary>The far mist's material leaves with its glass.</summary>
    sealed class Owned : MonoBehaviour
    {
        public Material Mat;
        void OnDestroy() { if (Mat != null) Object.Destroy(Mat); }
    }

    /// <summary>
    /// The pane's shape, a standing shard of glass from the root up to Top, flat and facing +z,
    /// drawn from both sides. One mesh shared by every glass and by the shard items.
    /// </summary>
    public static Mesh Shard()
    {
        if (shard != null) return shard;
        // The outline, going round from the foot, in fractions of Top.
        Vector2[] rim =
        {
            new Vector2(-0.12f, 0f), new Vector2(0.13f, 0.02f), new Vector2(0.32f, 0.15f),
            new Vector2(0.43f, 0.4f), new Vector2(0.38f, 0.63f), new Vector2(0.45f, 0.82f),
            new Vector2(0.23f, 0.95f), new Vector2(0.03f, 1f), new Vector2(-0.2f, 0.92f),
            new Vector2(-0.4f, 0.77f), new Vector2(-0.35f, 0.53f), new Vector2(-0.47f, 0.3f),
            new Vector2(-0.3f, 0.12f),
        };
        var points = new Vector2[rim.Length];
        for (int i = 0; i < rim.Length; i++) points[i] = rim[i] * Top;
        shard = Flat("PoV_MirrorShard", new Vector2(0f, Top * 0.5f), points);
        return shard;
    }

    /// <summary>
    /// Turns a mirror's glass round to fill the Great gate: the pane becomes a disc about
    /// GateMiddle and the glass's plane, and its lamp, move there. False while there is no glass
    /// to turn.
    /// </summary>
    public static bool Regate(GameObject mirror)
    {
        if (mirror == null) return false;
        MirrorGlass glass = mirror.GetComponent<MirrorGlass>();
        Transform pane = mirror.transform.Find("glass");
        MeshFilter mf = pane != null ? pane.GetComponent<MeshFilter>() : null;
        if (glass == null || mf == null) return false;
        if (round == null)
        {
            const int sides = 48;
            var points = new Vector2[sides];
            for (int i = 0; i < sides; i++)
            {
                // Round from the foot, the same way as the shard's outline.
                float a = -Mathf.PI * 0.5f + i * Mathf.PI * 2f / sides;
                points[i] = new Vector2(GateMiddle.x + Mathf.Cos(a) * GateRadius, GateMiddle.y + Mathf.Sin(a) * GateRadius);
            }
            round = Flat("PoV_MirrorRound", new Vector2(GateMiddle.x, GateMiddle.y), points);
        }
        mf.sharedMesh = round;
        glass.LocalCentre = GateMiddle;
        Transform lit = mirror.transform.Find("light");
        if (lit != null) lit.localPosition = GateMiddle + new Vector3(0f, 0f, 0.3f);
        return true;
    }

    /// <summary>
    /// A flat fan about a middle point over an outline that runs anticlockwise in x and y, so its
    /// front faces +z; the back is the same fan turned over. The uv spans the outline's box.
    /// </summary>
    static Mesh Flat(string name, Vector2 middle, Vector2[] outline)
    {
        int n = outline.Length;
        float left = middle.x, right = middle.x, low = middle.y, high = middle.y;
        foreach (Vector2 p in outline)
        {
            left = Mathf.Min(left, p.x); right = Mathf.Max(right, p.x);
            low = Mathf.Min(low, p.y); high = Mathf.Max(high, p.y);
        }
        var verts = new Vector3[(n + 1) * 2];
        var normals = new Vector3[verts.Length];
        var uv = new Vector2[verts.Length];
        var tris = new int[n * 6];
        for (int side = 0; side < 2; side++)
        {
            int o = side * (n + 1);
            Vector3 facing = side == 0 ? Vector3.forward : Vector3.back;
            for (int i = 0; i <= n; i++)
            {
                Vector2 p = i == 0 ? middle : outline[i - 1];
                verts[o + i] = new Vector3(p.x, p.y, 0f);
                normals[o + i] = facing;
                uv[o + i] = new Vector2(Mathf.InverseLerp(left, right, p.x), Mathf.InverseLerp(low, high, p.y));
            }
            for (int i = 0; i < n; i++)
            {
                int a = o + 1 + i, b = o + 1 + (i + 1) % n, t = side * n * 3 + i * 3;
                tris[t] = o;
                tris[t + 1] = side == 0 ? a : b;
                tris[t + 2] = side == 0 ? b : a;
            }
        }
        var mesh = new Mesh { name = name };
        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = tris;
        mesh.RecalculateBounds();
        return mesh;
    }
}
