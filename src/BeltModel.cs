namespace PassiveTree;

using UnityEngine;
using UnityEngine.Rendering;

// The belt's own model on a passive's trinket: the bundle's mesh replaces the
// item's look, and a copy fitted to the vanilla belt's bounds, with its bone
// weights, replaces the worn skinned mesh.
public static class BeltModel
{
    // How much larger than the vanilla belt the fitted ring is made.
    public const float Inflate = 1.05f;
    // Degrees about the vanilla belt's thin axis by which its front and across
    // axes are turned before the ring is fitted to them.
    public static float BuckleYaw = -28f;

    // No bundle, or a bundle without the belt: the vanilla mesh stays, untouched.
    public static void Dress(GameObject item, string dir, string tag, Color tint)
    {
        var ring = Bundles.Loaded?.LoadAsset<Mesh>($"assets/pt/models/{dir}/{dir}_mesh.asset");
        if (ring == null)
        {
            Plugin.Log?.LogWarning($"[{tag}] no {dir} model in the bundle - the vanilla belt stays");
            return;
        }
        var skin = item.transform.Find("attach_skin");
        var vanilla = skin != null ? skin.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
        ModelSwap.Dress(item, dir, 0f, tag, false);
        foreach (var mr in item.GetComponentsInChildren<MeshRenderer>(true))
            if (mr.name.StartsWith("PT_Model_")) Tint(mr, tint, dir);
        if (vanilla == null || vanilla.sharedMesh == null)
        {
            Plugin.Log?.LogWarning($"[{tag}] the source belt has no attach_skin - worn look stays vanilla");
            return;
        }
        var worn = Fit(ring, vanilla.sharedMesh, tag);
        if (worn == null) return;
        vanilla.sharedMesh = worn;
        // The fitted ring has a single material, so one material replaces the vanilla belt's list.
        vanilla.sharedMaterials = new[] { ModelSwap.Material(vanilla.sharedMaterial, dir, tag) };
        Tint(vanilla, tint, dir);
        foreach (var r in skin.GetComponentsInChildren<Renderer>(true))
            r.enabled = r == vanilla; // only the fitted mesh shows
    }

    private static void Tint(Renderer r, Color tint, string dir)
    {
        // White means no tint; any other tint works on a copy so the shared material stays
        // unchanged.
        if (tint == Color.white || r.sharedMaterial == null) return;
        var copy = new Material(r.sharedMaterial) { name = r.sharedMaterial.name + " tinted" };
        if (copy.HasProperty("_Color")) copy.SetColor("_Color", tint);
        r.sharedMaterial = copy;
    }

    // Everything below is geometry and needs the ring mesh readable.

    private static float Ext(Bounds b, Vector3 axis) => Vector3.Scale(b.extents, axis).magnitude;

    // A mesh's axes, measured from its bounds and vertices: U its thinnest axis,
    // F the remaining axis the vertices lean furthest along (signed toward them),
    // and S = U x F.
    private static void Frame(Vector3[] v, Bounds b, out Vector3 U, out Vector3 F, out Vector3 S)
    {
        int thin = b.size.x <= b.size.y && b.size.x <= b.size.z ? 0 : b.size.y <= b.size.z ? 1 : 2,
            a = (thin + 1) % 3, c = (thin + 2) % 3;
        var force = Vector3.zero;
        if (v != null && v.Length > 0)
        {
            foreach (var p in v) force += p;
            force = force / v.Length - b.center;
            // The lean is the offset of the vertex mean from the bounds centre, ignoring the thin
            // axis; an empty or unreadable vertex list leaves it zero and F points along +a.
            force[thin] = 0;
        }
        // The axis with the larger lean becomes the front.
        if (Mathf.Abs(force[c]) > Mathf.Abs(force[a])) (a, c) = (c, a);
        U = Vector3.zero; U[thin] = 1f;
        F = Vector3.zero; F[a] = force[a] >= 0 ? 1f : -1f;
        S = Vector3.Cross(U, F);
    }

    private static Mesh Fit(Mesh ring, Mesh vanilla, string tag)
    {
        if (!ring.isReadable)
        {
            Plugin.Log?.LogWarning($"[{tag}] model mesh is not readable");
            return null;
        }
        var A = vanilla.bounds;
        var R = ring.bounds;
        var vd = ring.vertices;
        Frame(vd, R, out var F0, out var F1, out var F2); // ring: radial / front / across
        Frame(vanilla.isReadable ? vanilla.vertices : null, A,
            out var g0, out var g1, out var g2);
        // The vanilla front and across turn by BuckleYaw about its thin axis.
        var bg = Quaternion.AngleAxis(BuckleYaw, g0);
        g1 = bg * g1;
        g2 = bg * g2;
        // Separate scales for the across and front axes, so each span matches the
        // vanilla belt's.
        float s0 = Ext(A, g2) / Mathf.Max(1e-7f, Ext(R, F2)),
            s1 = Ext(A, g1) / Mathf.Max(1e-7f, Ext(R, F1));
        // The radial axis shares the across scale s0, so the ring's thickness keeps its proportion
        // to its width.
        s0 *= Inflate;
        s1 *= Inflate;
        var v = new Vector3[vd.Length];
        for (int i = 0; i < vd.Length; i++)
        {
            var c = vd[i] - R.center;
            v[i] = A.center + g2 * (Vector3.Dot(c, F2) * s0) + g0 * (Vector3.Dot(c, F0) * s0)
                + g1 * (Vector3.Dot(c, F1) * s1);
        }
        var n = ring.normals;
        var nd = new Vector3[n.Length];
        for (int i = 0; i < n.Length; i++)
            nd[i] = (g2 * (Vector3.Dot(n[i], F2) / s0) + g0 * (Vector3.Dot(n[i], F0) / s0)
                + g1 * (Vector3.Dot(n[i], F1) / s1)).normalized;
        int radial = F0.x != 0 ? 0 : F0.y != 0 ? 1 : 2;
        var mesh = new Mesh { name = ring.name + "_worn" };
        // Above 65000 vertices the 16-bit index format cannot address them all.
        if (v.Length > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = v;
        mesh.normals = nd;
        mesh.uv = ring.uv;
        mesh.subMeshCount = ring.subMeshCount;
        for (int i = 0; i < ring.subMeshCount; i++) mesh.SetTriangles(ring.GetTriangles(i), i);
        var weights = new BoneWeight[v.Length];
        if (vanilla.isReadable)
        {
            var ov = vanilla.vertices;
            var ow = vanilla.boneWeights;
            for (int i = 0; i < v.Length; i++)
            {
                int best = 0;
                float distance = float.MaxValue;
                // Nearest vanilla vertex by brute force: cost is ring vertices times vanilla
                // vertices.
                for (int j = 0; j < ov.Length; j++)
                {
                    var d = ov[j] - v[i];
                    float q = d.sqrMagnitude;
                    if (q < distance) { distance = q; best = j; }
                }
                weights[i] = ow.Length > best ? ow[best]
                    : new BoneWeight { boneIndex0 = 0, weight0 = 1 };
            }
        }
        else
        {
            Plugin.Log?.LogWarning($"[{tag}] vanilla belt mesh is not readable - one bone for the whole ring");
            for (int i = 0; i < v.Length; i++) weights[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1 };
        }
        mesh.boneWeights = weights;
        // The vanilla bind poses are kept so the bone indices copied from its weights still point
        // at the worn skeleton's bones.
        mesh.bindposes = vanilla.bindposes;
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        Plugin.Log?.LogInfo($"[{tag}] worn model fitted: vanilla belt {A.size:0.###} at {A.center:0.###}, " +
            $"ring axis {radial}, buckle {g1} -> vanilla up {g0} front {g2}, readable {vanilla.isReadable}, {v.Length} vertices");
        return mesh;
    }
}
