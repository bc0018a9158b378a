using UnityEngine;

namespace PassiveTree.Encounters.Halls;

/// <summary>A Layout kit laid into a room and gutted.</summary>
public static class HallsKits
{
    /// <summary>Place a kit: root at `local`, turned by `rot`, scaled by
    /// `scale`, built from the parts of the `tag` group. `blocked`, when
    /// given, removes the part standing there (a door, a pedestal). Null when
    /// nothing of the kit exists.</summary>
    public static GameObject Place(string kit, Transform parent, Vector3 local, Quaternion rot, string tag = null, float scale = 1f, System.Func<Vector3, bool> blocked = null)
    {
        Layout lay = Layout.Get(kit);
        // A missing kit or one with no parts places nothing.
        if (lay == null || lay.Parts.Count == 0) return null;
        GameObject go = new GameObject("PT_Kit_" + kit + (tag != null ? "#" + tag : ""));
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.transform.localRotation = rot;
        go.transform.localScale = Vector3.one * scale;
        int kept = 0;
        foreach (GameObject piece in lay.Build(go.transform, tag)) {
            HallsProp.Gut(piece);
            // Blocked is asked with world positions, after the piece has been laid under the
            // turned and scaled root.
            if (blocked != null && blocked(piece.transform.position)) Object.Destroy(piece);
            else kept++;
        }
        // When every piece was blocked the empty root is removed and null returned; kept pieces are
        // counted, since the Destroy calls above have not yet run.
        if (kept == 0) { Object.Destroy(go); return null; }
        return go;
    }

    /// <summary>The turn that faces `to` from `from` on the floor, or no turn
    /// at all when there is no direction to turn to.</summary>
    public static Quaternion Toward(Vector3 from, Vector3 to)
    {
        Vector3 d = to - from;
        d.y = 0f;
        // Directions under 0.1 m on the floor count as none, which keeps LookRotation off a zero
        // vector.
        return d.sqrMagnitude > 0.01f ? Quaternion.LookRotation(d) : Quaternion.identity;
    }

    /// <summary>The palette's key for a kit on a floor, by the floor's room set.</summary>
    public static string Floor(string kind, int floor)
    {
        // A room set outside 1-5 is clamped, e.g. set 7 uses the floor5 key.
        return "halls-kit-" + kind + "-floor" + Mathf.Clamp(HallsRooms.SetOf(floor), 1, 5);
    }
}
