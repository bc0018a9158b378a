// Stand-in for the host game: Utils, the game's small helpers (prefab names, distances, child search, compression).
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject != null ? gameObject.name : "");

    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// searchType is ignored, so the search is always breadth-first; the game walks depth-first
    /// when asked.
    /// </summary>
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (aParent == null) return null;
        var queue = new List<Transform> { aParent };
        while (queue.Count > 0)
        {
            Transform t = queue[0];
            queue.RemoveAt(0);
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                if (child.name == aName) return child;
                queue.Add(child);
            }
        }
        return null;
    }

    public static Vector3 ReadVector3(BinaryReader reader)
    {
        float x = reader.ReadSingle(), y = reader.ReadSingle();
        return new Vector3(x, y, reader.ReadSingle());
    }

    public static Quaternion ReadQuaternion(BinaryReader reader)
    {
        float x = reader.ReadSingle(), y = reader.ReadSingle(), z = reader.ReadSingle();
        return new Quaternion(x, y, z, reader.ReadSingle());
    }

    public static Camera GetMainCamera() => Camera.main;
    /// <summary>
    /// Does nothing here; the game moves the rect back inside the screen.
    /// </summary>
    public static void ClampUIToScreen(RectTransform transform) { }
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 p) => camera != null ? camera.WorldToScreenPoint(p) : Vector3.zero;
    /// <summary>
    /// Ignores last and the acceleration settings, turning at a steady maxDegreesDelta; the game
    /// eases the turn with them.
    /// </summary>
    public static Quaternion RotateTorwardsSmooth(Quaternion from, Quaternion to, Quaternion last, float maxDegreesDelta, float acceleration = 1.2f, float deacceleration = 0.05f, float minDegreesDelta = 0.005f) => Quaternion.RotateTowards(from, to, maxDegreesDelta);
    public static void RemoveFromLodgroup(LODGroup lodGroup, GameObject go) { }
    public static Transform GetBoneTransform(Animator animator, HumanBodyBones humanBoneId) => animator != null ? animator.GetBoneTransform(humanBoneId) : null;

    public static List<T> GetEnabledComponentsInChildren<T>(GameObject go) where T : Component
    {
        var list = new List<T>();
        if (go == null) return list;
        foreach (T c in go.GetComponentsInChildren<T>(false))
            if (!(c is Behaviour b) || b.enabled) list.Add(c);
        return list;
    }

    public static byte[] Compress(byte[] inputArray)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(inputArray, 0, inputArray.Length);
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using var input = new GZipStream(new MemoryStream(inputArray), CompressionMode.Decompress);
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }
}
