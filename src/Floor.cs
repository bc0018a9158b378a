/*
 * Answers where the floor or ceiling is near a point, using raycasts limited to a fixed set of
 * world layers. The casts ignore trigger colliders and skip hits on colliders attached to a
 * rigidbody. Roof casts straight up and feeds both Under, which starts its downward cast below any
 * ceiling, and Sky, which keeps a point under the ceiling. Ground chooses between the zone height
 * field outdoors and Under indoors, and GroundY and Below are simpler forms of the same lookup.
 * The only shared state is the cached layer mask and one hit buffer.
 */
using UnityEngine;

namespace PassiveTree;

/// <summary>Ground and ceiling lookups around a point, cast against the static world layers.
/// Loose rigidbodies and triggers are ignored.</summary>
public static class Floor
{
    /// <summary>
    /// Zero means not yet resolved, so the layer names are looked up once, on first use.
    /// </summary>
    private static int mask;
    private static int Mask => mask != 0 ? mask : mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    /// <summary>The world height of the first ceiling above a point within height, or null when
    /// nothing is overhead.</summary>
    public static float? Roof(Vector3 at, float height)
    {
        // The start is raised 0.3, so the ray reaches height + 0.3 above the point and never
        // reports a surface less than 0.3 above it.
        if (Physics.Raycast(at + Vector3.up * 0.3f, Vector3.up, out RaycastHit h, height,
            Mask, QueryTriggerInteraction.Ignore))
            return h.point.y;
        return null;
    }

    /// <summary>The floor under a world point. The cast starts just under any ceiling within lift,
    /// or lift above the terrain when that is higher. It takes the highest hit at or just above the
    /// point, else the lowest hit above it, else the point's own height.</summary>
    public static Vector3 Under(Vector3 at, float lift, float depth) => Under(at, lift, depth, at.y);

    internal static Vector3 Under(Vector3 at, float lift, float depth, float fallbackY)
    {
        // Default start for the downward cast: lift above the point.
        float ceiling = at.y + lift;
        // Under a ceiling, the start drops to 0.2 below the ceiling so the cast does not begin
        // inside it; for example, point 10, lift 2 and roof 11 give a start of 10.8. With no
        // ceiling, terrain higher than the start moves the start to lift above the terrain.
        if (Roof(at, lift) is float roof)
            ceiling = Mathf.Max(at.y, roof - 0.2f);
        else if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground)
            && ground > ceiling)
            ceiling = ground + lift;
        // The ray spans from the start down to depth below the point. For example, start 12, point
        // 10 and depth 8 reach down to y 2.
        RaycastHit[] hits = Physics.RaycastAll(new Vector3(at.x, ceiling, at.z), Vector3.down,
            ceiling - at.y + depth, Mask, QueryTriggerInteraction.Ignore);
        // Hits are split into two groups: those near or below the point, and overhangs above it.
        float underHit = float.MinValue, overHit = float.MaxValue;
        bool hasUnder = false, hasOver = false;
        for (int i = 0; i < hits.Length; i++)
        {
            RaycastHit h = hits[i];
            if (h.collider == null || h.collider.attachedRigidbody != null) continue;
            // Hits up to 0.5 above the point count as underfoot, and the highest of them is kept.
            // Anything higher is an overhang, and the lowest of those is kept.
            if (h.point.y <= at.y + 0.5f) { if (h.point.y > underHit) { underHit = h.point.y; hasUnder = true; } }
            else if (h.point.y < overHit) { overHit = h.point.y; hasOver = true; }
        }
        if (!hasUnder && hasOver) // nothing at your feet: the overhang is still the floor
        {
            // Example: with the point at 10 and hits only at 11 and 13, the floor is 11.
            underHit = overHit;
            hasUnder = true;
        }
        // The fallback lets Ground pass NaN and tell a miss apart from any real height.
        return new Vector3(at.x, hasUnder ? underHit : fallbackY, at.z);
    }

    /// <summary>The ground under a feet point. Outdoors it comes from ZoneSystem's height field,
    /// indoors from the floor cast. It is false when nothing answers, and then y keeps the
    /// point's own height.</summary>
    public static bool Ground(Vector3 at, out float y, float lift = 2f, float depth = 8f)
    {
        if (Character.InInterior(at)) // a pocket: the loaded world's heights are the overworld's
        {
            // NaN as the fallback marks a miss, since any real height would look like a found
            // floor.
            y = Under(at, lift, depth, float.NaN).y;
            return !float.IsNaN(y);
        }
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out y))
            return true;
        // On failure y is set back to the point's own height, so a caller that ignores the result
        // still gets a usable value.
        y = at.y;
        return false;
    }

    /// <summary>The ground under a feet point, or the Y it was asked about when it speaks of none.</summary>
    public static float GroundY(Vector3 at, float lift = 2f, float depth = 8f) =>
        Ground(at, out float y, lift, depth) ? y : at.y;

    /// <summary>
    /// Shared by every Below call. A cast that hits more than 16 colliders keeps only the 16 that
    /// RaycastNonAlloc fills in.
    /// </summary>
    private static readonly RaycastHit[] below = new RaycastHit[16];

    /// <summary>The floor strictly under a point: the highest hit at or below it within depth, or
    /// none if nothing is hit. Allocation-free.</summary>
    public static bool Below(Vector3 at, float depth, out float y)
    {
        // Stays float.MinValue whenever false is returned.
        y = float.MinValue;
        bool any = false;
        // The ray starts 0.3 up and runs 0.3 further, so it still reaches depth below the point.
        int n = Physics.RaycastNonAlloc(at + Vector3.up * 0.3f, Vector3.down, below, depth + 0.3f,
            Mask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < n; i++)
        {
            RaycastHit h = below[i];
            // Hits more than 0.3 above the point are overhead rather than under it, so they are
            // skipped.
            if (h.collider == null || h.collider.attachedRigidbody != null || h.point.y > at.y + 0.3f) continue;
            if (h.point.y > y) { y = h.point.y; any = true; }
        }
        return any;
    }

    /// <summary>A point height above the given one. When there is a ceiling, the point sits just
    /// under it instead, but never less than half a unit above the start.</summary>
    public static Vector3 Sky(Vector3 at, float height)
    {
        // Example: at y 10 with height 5, a roof at 12 gives 11.7, while a roof at 10.5 gives 10.5
        // because of the half-unit minimum.
        if (Roof(at, height) is float roof)
            return new Vector3(at.x, Mathf.Max(at.y + 0.5f, roof - 0.3f), at.z);
        return at + Vector3.up * height;
    }
}
