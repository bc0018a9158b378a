/*
 * Static helpers for world queries and changes. Players() gathers the local player and ready
 * peers, and NearestPlayer builds on it. Land and NearLocation test candidate ground against the
 * world generator and placed locations. ZdosNear collects nearby objects, and PrefabOf resolves
 * their prefabs through a cache that PlayerPiece, Fire and WardOver all use. The text helpers read
 * and write space-separated world-key values with invariant culture, and Create and Destroy add or
 * remove persistent objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using CreatureLevels = PassiveTree.Encounters.Towns.CreatureLevels;
using Sigrid = PassiveTree.Encounters.Sigrid;

namespace PassiveTree.Encounters;

/// <summary>World helpers shared by the encounters: players, terrain, nearby objects,
/// world-key fields and spawning.</summary>
public static class EncounterWorld
{
    /// <summary>
    /// All three must hold: a network instance exists, it reports being the server, and the object
    /// manager exists.
    /// </summary>
    public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;

    /// <summary>The local player and every ready peer, each peer at its reference
    /// position with the player id read from its character.</summary>
    public static List<(Vector3 pos, long id)> Players()
    {
        // The local player, if any, comes first. Null or not-ready peers are skipped. A ready peer
        // whose character object can't be found is still listed, with id 0.
        var all = new List<(Vector3, long)>();
        ZNet net = ZNet.instance;
        if (net == null) return all;
        Player self = Player.m_localPlayer;
        if (self != null) all.Add((self.transform.position, self.GetPlayerID()));
        foreach (ZNetPeer peer in net.GetPeers())
        {
            if (peer == null || !peer.IsReady()) continue;
            long id = 0;
            ZDO idz = ZDOMan.instance?.GetZDO(peer.m_characterID);
            if (idz != null) id = idz.GetLong(ZDOVars.s_playerID, 0);
            all.Add((peer.m_refPos, id));
        }
        return all;
    }

    /// <summary>
    /// Distance is horizontal only. With no players the result stays float.MaxValue. For example, a
    /// lone player at (3, 50, 4) gives 5 from the origin.
    /// </summary>
    public static float NearestPlayer(Vector3 at)
    {
        float dist = float.MaxValue;
        foreach ((Vector3 pos, _) in Players()) dist = Mathf.Min(dist, Utils.DistanceXZ(pos, at));
        return dist;
    }

    /// <summary>
    /// A sender of 0 or of our own session id means the local player. The result is false when that
    /// player is absent or the peer is unknown.
    /// </summary>
    public static bool PeerPos(long sender, out Vector3 pos)
    {
        pos = Vector3.zero;
        ZNet net = ZNet.instance;
        if (net == null) return false;
        if (sender == ZDOMan.GetSessionID() || sender == 0)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            pos = p.transform.position;
            return true;
        }
        ZNetPeer peer = net.GetPeer(sender);
        if (peer == null) return false;
        ZDO z = ZDOMan.instance?.GetZDO(peer.m_characterID);
        // Without a character the peer's reference position is used.
        pos = z != null ? z.GetPosition() : peer.m_refPos;
        return true;
    }

    /// <summary>What level of monster a place holds: loaded ground first, then an
    /// arena at that spot, then the biome.</summary>
    public static int PlaceLevel(Vector3 pos)
    {
        // Heights above 3000 are treated as 0 before any lookup. The biome fallback uses Meadows
        // when there is no world generator and never returns below 1.
        Vector3 at = pos;
        if (at.y > 3000f) at.y = 0;
        if (Heightmap.FindHeightmap(at) != null) return Encounter.LevelAt(at);
        if (CreatureLevels.ArenaAt(at, out int l) && l > 0) return l;
        WorldGenerator w = WorldGenerator.instance;
        return Mathf.Max(1, BiomeLevels.Of(w != null ? w.GetBiome(at) : Heightmap.Biome.Meadows));
    }

    /// <summary>Biome at a point from the world generator; none without one.</summary>
    public static Heightmap.Biome BiomeAt(Vector3 pos)
    {
        WorldGenerator w = WorldGenerator.instance;
        return w != null ? w.GetBiome(pos) : Heightmap.Biome.None;
    }

    /// <summary>
    /// Rejects ocean or no biome, points more than 9800 from the origin, and ground less than 1
    /// above water. It then samples eight points on a circle of the given radius, at 45° steps.
    /// Each must lie within maxSlope of the centre height and at least 0.5 above water. With a
    /// centre at 40 and maxSlope 1.2, a sample at 41.3 fails.
    /// </summary>
    public static bool Land(Vector3 at, float radius, float maxSlope, out float height)
    {
        WorldGenerator w = WorldGenerator.instance;
        ZoneSystem zs = ZoneSystem.instance;
        height = 0;
        if (w == null || zs == null) return false;
        Heightmap.Biome biome = w.GetBiome(at);
        if (biome == Heightmap.Biome.Ocean || biome == Heightmap.Biome.None) return false;
        // Past the world's edge, or not clearly above the water.
        if (new Vector2(at.x, at.z).magnitude > 9800f) return false;

        height = w.GetHeight(at.x, at.z);
        if (height < zs.m_waterLevel + 1f) return false;
        for (int a = 0; a < 8; a++)
        {
            float ang = a * Mathf.PI / 4;
            float h = w.GetHeight(at.x + Mathf.Cos(ang) * radius, at.z + Mathf.Sin(ang) * radius);
            if (Mathf.Abs(h - height) > maxSlope || h < zs.m_waterLevel + 0.5f) return false;
        }
        return true;
    }

    /// <summary>
    /// Each location counts with the larger of its exterior and interior radius, or 20 when it has
    /// no location data. With r = 15 and an exterior of 30, anything closer than 45 matches.
    /// </summary>
    public static bool NearLocation(Vector3 at, float r)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return false;
        foreach (ZoneSystem.LocationInstance loc in zs.m_locationInstances.Values)
        {
            float exterior = loc.m_location != null ? Mathf.Max(loc.m_location.m_exteriorRadius, loc.m_location.m_interiorRadius) : 20;
            if (Utils.DistanceXZ(loc.m_position, at) < r + exterior) return true;
        }
        return false;
    }

    /// <summary>
    /// Scratch collections reused and cleared by every ZdosNear call; the caller gets a new list
    /// each time.
    /// </summary>
    static readonly HashSet<ZoneSystem.SectorIndex> visited = new HashSet<ZoneSystem.SectorIndex>();
    static readonly List<ZDO> found = new List<ZDO>();

    public static List<ZDO> ZdosNear(Vector3 at, float r)
    {
        var list = new List<ZDO>();
        ZDOMan zm = ZDOMan.instance;
        if (zm == null) return list;
        // The zone range covers the square of side 2r around the point. The results are then cut
        // to the circle by horizontal distance, with the edge included.
        Vector2s min = ZoneSystem.GetZone(at - new Vector3(r, 0, r));
        Vector2s max = ZoneSystem.GetZone(at + new Vector3(r, 0, r));
        visited.Clear();
        found.Clear();
        for (int x = min.x; x <= max.x; x++)
            for (int y = min.y; y <= max.y; y++)
                zm.FindObjects(new Vector2s(x, y), found, visited);
        foreach (ZDO z in found)
            if (z != null && z.IsValid() && Utils.DistanceXZ(z.GetPosition(), at) <= r) list.Add(z);
        return list;
    }

    /// <summary>
    /// Null results are stored too, so each hash is looked up at most once.
    /// </summary>
    static readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();

    public static GameObject PrefabOf(ZDO z)
    {
        int hash = z.GetPrefab();
        if (!prefabs.TryGetValue(hash, out GameObject r))
        {
            r = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            prefabs[hash] = r;
        }
        return r;
    }

    /// <summary>A player-built piece: has the builder's component and a creator.</summary>
    public static bool PlayerPiece(ZDO z)
    {
        // Both conditions must hold: the prefab has a Piece component and the object records a
        // nonzero creator.
        GameObject g = PrefabOf(z);
        return g != null && g.GetComponent<Piece>() != null && z.GetLong(ZDOVars.s_creator, 0) != 0;
    }

    public static bool Fire(ZDO z)
    {
        GameObject g = PrefabOf(z);
        if (g == null) return false;
        // A Fireplace on the prefab root is enough. Otherwise the first EffectArea found among the
        // children, inactive ones included, must carry the Burning flag.
        if (g.GetComponent<Fireplace>() != null) return true;
        EffectArea ea = g.GetComponentInChildren<EffectArea>(true);
        return ea != null && (ea.m_type & EffectArea.Type.Burning) != 0;
    }

    /// <summary>An enabled ward whose radius (plus a small margin) covers the spot;
    /// hands back the ward's creator.</summary>
    public static bool WardOver(ZDO z, Vector3 at, out long creator)
    {
        // The creator is filled in before the distance test, so it can be nonzero even when the
        // method returns false. The ward's radius is widened by 2.
        creator = 0;
        GameObject g = PrefabOf(z);
        PrivateArea pa = g != null ? g.GetComponent<PrivateArea>() : null;
        if (pa == null) return false;
        if (!z.GetBool(ZDOVars.s_enabled, false)) return false;
        creator = z.GetLong(ZDOVars.s_creator, 0);
        return Utils.DistanceXZ(z.GetPosition(), at) <= pa.m_radius + 2;
    }

    /// <summary>
    /// Without the environment manager the day reads 0.
    /// </summary>
    public static int Day => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
    public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
    /// <summary>
    /// The day length is never below 60 seconds, and is 1800 when the environment manager is
    /// absent.
    /// </summary>
    public static float DayLength => EnvMan.instance != null ? Mathf.Max(60, (float)EnvMan.instance.m_dayLengthSec) : 1800;

    /// <summary>World seed, or 0 before the world generator exists.</summary>
    public static int WorldSeed => WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;

    // ------------------------------------------------------------------ world helpers

    public static void Fx(string prefab, Vector3 at)
    {
        GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (p != null) UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
    }

    // ------------------------------------------------------------ wire fields
    // World keys carry the visit to clients as plain text; these read and write
    // its fields.

    public static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    /// <summary>
    /// Unparsable text yields 0 rather than throwing, for both floats and longs.
    /// </summary>
    public static float PF(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0;
    public static long PL(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0;

    /// <summary>
    /// Returns null when the key is missing or empty. Otherwise it returns the value split on
    /// single spaces, so doubled spaces produce empty fields.
    /// </summary>
    public static string[] Key(string name)
    {
        return WorldKeys.Get(name, out string v) && !string.IsNullOrEmpty(v) ? v.Split(' ') : null;
    }

    /// <summary>
    /// The object part is parsed as a long and then cast to uint.
    /// </summary>
    public static ZDOID ParseId(string user, string id) => new ZDOID(PL(user), (uint)PL(id));

    // ------------------------------------------------------------------ spawning

    public static ZDO Create(string prefab, Vector3 at, float yaw)
    {
        // The prefab is identified by its name's stable hash. ZDOMan.instance is dereferenced
        // without a check, so it must already exist. Rotation is applied only around the vertical
        // axis.
        int hash = (prefab).GetStableHashCode();
        ZDO z = ZDOMan.instance.CreateNewZDO(at, hash);
        z.SetPrefab(hash);
        z.Persistent = true;
        z.Type = ZDO.ObjectType.Default;
        z.SetRotation(Quaternion.Euler(0, yaw, 0));
        return z;
    }

    /// <summary>
    /// Null or invalid objects are ignored. Ownership is taken by the local session before the
    /// destroy request.
    /// </summary>
    public static void Destroy(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }
}
