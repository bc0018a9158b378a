using UnityEngine;

namespace PassiveTree;

/// <summary>
/// The ground under a point: the terrain, or a floor found by casting down onto colliders.
/// </summary>
public struct GroundSurface
{
    /// <summary>A point this close above the terrain stands on the terrain.</summary>
    private const float Near = 0.45f;

    /// <summary>How far a floor or terrain height may differ from the reference to still count.</summary>
    private const float Keep = 0.55f;

    public static GroundSurface At(Vector3 c)
    {
        // The terrain is looked up around the point's own height first; a point within Near above
        // it stands on terrain even if a floor lies below.
        float land = Terrain(c, c.y);
        if (!float.IsNaN(land) && c.y - land < Near)
        {
            return new GroundSurface { floor = false, refY = land };
        }

        // The cast starts 0.6 above the point and reaches 1.8 down, so it finds floors from a
        // little above to 1.2 below; the flatness limit 0.6 rejects walls and steep slopes.
        if (Floor(c + Vector3.up * 0.6f, 1.8f, 0.6f,
                float.NaN, out RaycastHit hit))
        {
            // A hit on the terrain layer is still terrain, not a floor, even when found by the
            // floor cast.
            bool onLand = hit.collider.gameObject.layer == LandLayer;
           return new GroundSurface { floor = !onLand, refY = Top(hit) };
        }

        if (!float.IsNaN(land))
        {
            return new GroundSurface { floor = false, refY = land };
        }

        // With neither terrain nor floor the point's own height serves as a floor reference, so
        // Height falls back to floor casts near it.
        return new GroundSurface { floor = true, refY = c.y };
    }

    /// <summary>The ground height under a point near this surface, or NaN.</summary>
    public float Height(Vector3 p)
    {
        if (!floor) return Terrain(p, refY);

        // The cast from 0.7 above the reference over 1.4 covers the Keep band on both sides, and
        // only hits within Keep of the reference count, so a drape does not climb onto a roof or
        // drop to a lower floor.
        if (Floor(new Vector3(p.x, refY + 0.7f, p.z), 1.4f, Keep,
                refY, out RaycastHit hit))
            return Top(hit);

        /* Off the floor's edge it may be terrain again, but only near the floor's height. */
        float land = Terrain(p, refY);
        return !float.IsNaN(land) && Mathf.Abs(land - refY) < Keep ? land : float.NaN;
    }

    private static float Terrain(Vector3 p, float around)
    {
        // Casting from 80 above the reference height down 400 catches the terrain under overhangs
        // near the given height rather than the highest surface.
        if (!Physics.Raycast(new Vector3(p.x, around + 80f, p.z), Vector3.down,
                out RaycastHit hit, 400f, TerrainMask, QueryTriggerInteraction.Ignore))
            return float.NaN;
        return Top(hit);
    }

    /// <summary>On terrain the heightmap's offset is added; everything else answers with the hit.
    /// </summary>
    private static float Top(RaycastHit hit)
    {
        Collider c = hit.collider;
        if (c == null || c.gameObject.layer != LandLayer) return hit.point.y;
        // The heightmap lookup is cached per collider, as consecutive hits usually land on the
        // same terrain chunk.
        if (c != lastLand)
        {
            lastLand = c;
            lastMap = c.GetComponent<Heightmap>();
        }

        return lastMap != null ? hit.point.y + lastMap.GetHeightOffset(hit.point) : hit.point.y;
    }

    /// <summary>
    /// Shared hit buffer for all casts; more than 16 hits in one cast are dropped.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[16];

    private static int terrainMask = -1;

    private static int floorMask = -1;
    private static int landLayer = -1;

    private static Collider lastLand;

    private float refY;
    private bool floor;
    private static Heightmap lastMap;

    private static int TerrainMask => terrainMask < 0
        ? terrainMask = LayerMask.GetMask("terrain") : terrainMask;

    private static int FloorMask => floorMask < 0
        ? floorMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle")
        : floorMask;

    private static int LandLayer => landLayer < 0
        ? landLayer = LayerMask.NameToLayer("terrain") : landLayer;

    /// <summary>The reference height of this surface.</summary>
    public float Reference => refY;

    /// <summary>Whether the surface is a floor rather than terrain.</summary>
    public bool OnFloor => floor;

    /// <summary>The highest hit below <paramref name="from"/> whose normal is steeper than
    /// <paramref name="flat"/> and, when <paramref name="near"/> is given, lies near that height.</summary>
    private static bool Floor(Vector3 from, float dist, float flat, float near, out RaycastHit best)
    {
        best = default;
        var found = false;
        int n = Physics.RaycastNonAlloc(from, Vector3.down, hits, dist, FloorMask,
            QueryTriggerInteraction.Ignore);
        for (var i = 0; i < n; i++)
        {
            RaycastHit h = hits[i];
            // A normal's y at or below flat marks a surface too steep to stand on.
            if (h.normal.y <= flat || Living(h.collider)) continue;
            if (!float.IsNaN(near) && Mathf.Abs(h.point.y - near) >= Keep) continue;
            // Among the hits that remain the highest one wins, since RaycastNonAlloc returns them
            // in no set order.
            if (found && h.point.y <= best.point.y) continue;
            best = h;
            found = true;
        }

        return found;
    }

    /// <summary>Missing colliders and moving bodies other than ships are not ground.</summary>
    private static bool Living(Collider c)
    {
        return c == null || c.attachedRigidbody != null && c.GetComponentInParent<Ship>() == null;
    }
}
