/*
 * Puts the runespire mesh from the loaded bundle into the world. Spawn stands a preview of a
 * requested height in front of a player and records it for Clear. Dress swaps an existing object's
 * visuals for the mesh at MonolithHeight. Both treat the mesh's z axis as its height, stand it
 * upright by rotating forward onto up, and tint it with a material built from the Club item's
 * first material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static class SpirePreview
{
    /// <summary>
    /// Built once and reused by later Spawn calls; Dress builds its own material on every call.
    /// </summary>
    private static Material mat;

    public const float MonolithHeight = 4f;

    public static string Spawn(Player p, float height)
    {
        if (p == null) return "no player";
        var mesh = Bundles.Loaded?.LoadAsset<Mesh>("assets/pt/models/runespire/runespire_mesh.asset");
        if (mesh == null) return "no spire model in the bundle";
        if (mat == null)
        {
            Material borrowed = null;
            var club = ObjectDB.instance?.GetItemPrefab("Club");
            if (club != null)
                foreach (var r in club.GetComponentsInChildren<MeshRenderer>(true))
                    if (r.sharedMaterial != null) { borrowed = r.sharedMaterial; break; }
            mat = ModelSwap.Material(borrowed, "runespire", "Шпиль монолита");
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.12f);
        }
        var b = mesh.bounds;
        // Scale that makes the mesh's z extent equal height, e.g. a mesh 2 m deep asked for 8 m
        // gives k = 4; the tiny floor avoids dividing by zero on a flat mesh.
        float k = height / Mathf.Max(0.000001f, b.size.z);
        var pos = p.transform.position
                  + p.transform.forward * (3f + b.size.x * k);
        if (ZoneSystem.instance != null &&
            ZoneSystem.instance.GetSolidHeight(pos, out float h, 1000)) pos.y = h;
        // Turns the spire back toward the player on the horizontal plane; a near-zero vector falls
        // back to world forward.
        var fwd = -p.transform.forward;
        fwd.y = 0f;
        var root = new GameObject("PT_SpirePreview");
        root.transform.position = pos;
        root.transform.rotation = Quaternion.LookRotation(
            fwd.sqrMagnitude > 0.001f ? fwd : Vector3.forward, Vector3.up);
        var c = new GameObject("Model");
        c.transform.SetParent(root.transform, false);
        c.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, Vector3.up)
                                    * Quaternion.identity;
        c.transform.localScale = Vector3.one * k;
        // The rotation turns mesh z into local y, so lifting by -min.z times k puts the mesh's
        // lowest point on the root's origin.
        c.transform.localPosition = new Vector3(0f, -b.min.z * k, 0f);
        c.AddComponent<MeshFilter>().sharedMesh = mesh;
        c.AddComponent<MeshRenderer>().sharedMaterial = mat;
        c.AddComponent<MeshCollider>().sharedMesh = mesh;
        placed.Add(root);
        return $"spire placed: {height:0.#} m tall, {mesh.vertexCount} vertices";
    }

    /// <summary>
    /// Hides root's colliders and all its renderers except particle renderers, so particle effects
    /// keep playing, then adds the spire as a child; returns false and changes nothing if the mesh
    /// or root is missing.
    /// </summary>
    public static bool Dress(GameObject root)
    {
        var mesh = Bundles.Loaded?.LoadAsset<Mesh>("assets/pt/models/runespire/runespire_mesh.asset");
        if (mesh == null || root == null)
        {
            Plugin.Log?.LogWarning("[Монолит] модели шпиля в бандле нет - остаётся камень");
            return false;
        }
        foreach (var rr in root.GetComponentsInChildren<Renderer>(true))
        {
            if (rr is ParticleSystemRenderer) continue;
            rr.enabled = false;
        }
        foreach (var c in root.GetComponentsInChildren<Collider>(true))
            c.enabled = false;
        Material borrowed = null;
        var club = ObjectDB.instance?.GetItemPrefab("Club")
                    ?? ZNetScene.instance?.GetPrefab("Club");
        if (club != null)
            foreach (var mr in club.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.sharedMaterial != null) { borrowed = mr.sharedMaterial; break; }
        var material = ModelSwap.Material(borrowed, "runespire", "Монолит");
        material.name = "PT_MonolithStone_spire";
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.12f);
        var b = mesh.bounds;
        var ls = root.transform.lossyScale;
        const float want = MonolithHeight;
        float k = want / Mathf.Max(0.000001f, b.size.z);
        var m = new GameObject("PT_MonolithSpire");
        m.transform.SetParent(root.transform, false);
        m.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, Vector3.up);
        // After the rotation the child's y runs along the parent's z and its z along the parent's
        // y, hence the swapped divisors that cancel the parent's scale, e.g. size.z 2 gives k 2,
        // and a parent y scale of 2 leaves z scale 1, still 4 m tall in the world.
        m.transform.localScale = new Vector3(k / ls.x, k / ls.z, k / ls.y);
        m.transform.localPosition = new Vector3(0f, -b.min.z * k / ls.y, 0f);
        m.AddComponent<MeshFilter>().sharedMesh = mesh;
        m.AddComponent<MeshRenderer>().sharedMaterial = material;
        m.AddComponent<MeshCollider>().sharedMesh = mesh;
        Plugin.Log?.LogInfo("[Монолит] модель - шпиль " + MonolithHeight.ToString() + " м");
        return true;
    }

    public static int Clear()
    {
        int n = 0;
        // Entries already destroyed compare equal to null, so only roots that are still alive are
        // destroyed and counted.
        foreach (var g in placed)
            if (g != null) { Object.Destroy(g); n++; }
        placed.Clear();
        return n;
    }

    private static readonly List<GameObject> placed = new();
}
