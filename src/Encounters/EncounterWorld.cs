/*
 * Wraps the game calls the encounters need: who stands where, whether ground can carry a camp,
 * what ZDOs lie near a point and what they are, the clock, and number formats for world keys.
 * Create, Record and Destroy make up an encounter ZDO's life. Create makes a persistent ZDO,
 * callers tag it with pt.enc.id, and Record finds it again by its saved uid or by that tag. The
 * class is static with shared scratch buffers and a prefab cache, so ZdosNear reuses its buffers
 * but returns a fresh list each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;


namespace PassiveTree.Encounters;

/// <summary>
/// The thin layer the encounters need to talk to the game: players, ground, locations, nearby ZDOs,
/// prefabs, clock and the records of the encounters' own ZDOs.
/// </summary>
public static class EncounterWorld
{
    /// <summary>
    /// Also requires ZDOMan, so server paths can use it without checking.
    /// </summary>
    public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer() && ZDOMan.instance != null;

    /// <summary>Every player's position and player id: the local player plus every ready peer (its id read off
    /// the peer's character ZDO).</summary>
    public static List<(Vector3 pos, long id)> Players()
    {
        List<(Vector3, long)> list = new List<(Vector3, long)>();
        ZNet z = ZNet.instance;
        if (z == null) return list;
        Player local = Player.m_localPlayer;
        // A dedicated server has no local player, so the list then holds peers only.
        if (local != null) list.Add((local.transform.position, local.GetPlayerID()));
        foreach (ZNetPeer peer in z.GetPeers())
        {
            if (peer == null || !peer.IsReady()) continue;
            long id = 0L;
            ZDO c = ZDOMan.instance?.GetZDO(peer.m_characterID);
            // Id stays 0 when the peer's character ZDO isn't known. Peers are reported at their
            // reference position.
            if (c != null) id = c.GetLong(ZDOVars.s_playerID, 0L);
            list.Add((peer.m_refPos, id));
        }
        return list;
    }

    public static float NearestPlayer(Vector3 at)
    {
        // float.MaxValue is returned when there are no players.
        float best = float.MaxValue;
        foreach ((Vector3 p, long id) in Players())
        {
            Vector3 q = p;
            best = Mathf.Min(best, Utils.DistanceXZ(q, at));
        }
        return best;
    }

    /// <summary>Where the sender of an RPC stands - the local avatar, or the peer's character.</summary>
    public static bool PeerPos(long sender, out Vector3 pos)
    {
        pos = Vector3.zero;
        ZNet znet = ZNet.instance;
        if (znet == null) return false;
        // Sender 0 or this session's own id means the local player.
        if (sender == ZDOMan.GetSessionID() || sender == 0L)
        {
            Player local = Player.m_localPlayer;
            if (local == null) return false;
            pos = local.transform.position;
            return true;
        }
        ZNetPeer p = znet.GetPeer(sender);
        if (p == null) return false;
        ZDO self = ZDOMan.instance?.GetZDO(p.m_characterID);
        // Falls back to the peer's reference position when its character ZDO is unknown.
        pos = self != null ? self.GetPosition() : p.m_refPos;
        return true;
    }

    /// <summary>The level here: from the loaded terrain if there is any, else the arena's level, else the biome's.</summary>
    public static int PlaceLevel(Vector3 pos)
    {
        Vector3 flat = pos;
        if (flat.y > 3000f) flat.y = 0f;     // a position far above the world is read at ground level
        // Loaded terrain wins, then an arena level above 0, then the biome's level, never below 1.
        if (Heightmap.FindHeightmap(flat) != null) return Encounter.LevelAt(flat);
        int arena;
        if (CreatureLevels.ArenaAt(flat, out arena) && arena > 0) return arena;
        WorldGenerator wg = WorldGenerator.instance;
        return Mathf.Max(1, BiomeLevels.Now(wg != null ? wg.GetBiome(flat) : Heightmap.Biome.Meadows));
    }

    public static Heightmap.Biome BiomeAt(Vector3 pos) { WorldGenerator wg = WorldGenerator.instance; return wg != null ? wg.GetBiome(pos) : Heightmap.Biome.None; }

    /// <summary>Ground that can carry a camp or a stand: not ocean, inside the world, fitting the radius and slope,
    /// and at least a metre above the water.</summary>
    public static bool Land(Vector3 at, float radius, float maxSlope, out float height)
    {
        WorldGenerator wg = WorldGenerator.instance;
        ZoneSystem zs = ZoneSystem.instance;
        height = 0f;
        if (wg == null || zs == null) return false;
        if (wg.GetBiome(at) == Heightmap.Biome.Ocean || (int)wg.GetBiome(at) == 0) return false;   // ocean or no biome
        // Points more than 9800 m from the origin are rejected.
        if (new Vector2(at.x, at.z).magnitude > 9800f) return false;                              // outside the world
        // The ground must rise at least 1 m above water. With water at 30, a height of 30.5 fails.
        return Encounter.LandFits(at, radius, maxSlope, out height)
               && height >= zs.m_waterLevel + 1f;
    }

    /// <summary>Is there a location this close to a point?  Used to keep camps off homes, ruins and crypts.</summary>
    public static bool NearLocation(Vector3 at, float r)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return false;
        foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
        {
            // A location without data counts as 20 m wide. The test distance is r plus that
            // radius, for example 15 + 20 = 35 m.
            float lr = li.m_location != null ? Mathf.Max(li.m_location.m_exteriorRadius, li.m_location.m_interiorRadius) : 20f;
            if (Utils.DistanceXZ(li.m_position, at) < r + lr) return true;
        }
        return false;
    }

    /// <summary>
    /// Scratch sets shared by every call, cleared at the start of each.
    /// </summary>
    private static readonly HashSet<ZoneSystem.SectorIndex> visited = new HashSet<ZoneSystem.SectorIndex>();
    private static readonly List<ZDO> found = new List<ZDO>();

    /// <summary>Valid ZDOs within a distance of a point, gathered from every zone the square around it touches.</summary>
    public static List<ZDO> ZdosNear(Vector3 at, float r)
    {
        List<ZDO> list = new List<ZDO>();
        ZDOMan zdos = ZDOMan.instance;
        if (zdos == null) return list;
        // Zones from the square's lower-left corner to its upper-right one are all scanned.
        Vector2s a = ZoneSystem.GetZone(at - new Vector3(r, 0, r));
        Vector2s b = ZoneSystem.GetZone(at + new Vector3(r, 0, r));
        visited.Clear();
        found.Clear();
        for (int x = a.x; x <= b.x; x++)
            for (int y = a.y; y <= b.y; y++)
                zdos.FindObjects(new Vector2s(x, y), found, visited);
        foreach (ZDO z in found)
        {
            if (z == null || !z.IsValid()) continue;
            // Trims the square's zones to a circle in XZ.
            if (Utils.DistanceXZ(z.GetPosition(), at) > r) continue;
            list.Add(z);
        }
        return list;
    }

    private static readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();

    public static GameObject PrefabOf(ZDO z)
    {
        int hash = z.GetPrefab();
        if (!prefabs.TryGetValue(hash, out GameObject p))
        {
            p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
            // Misses are cached as null too, so later calls return null without asking the scene
            // again.
            prefabs[hash] = p;
        }
        return p;
    }

    /// <summary>A player's piece - has a Piece component and a creator (so not ruins, vegetation, or our own stock chest).</summary>
    public static bool PlayerPiece(ZDO z)
    {
        GameObject p = PrefabOf(z);
        // The creator must be non-zero, which leaves out pieces nobody built.
        return p != null && p.GetComponent<Piece>() != null && z.GetLong(ZDOVars.s_creator, 0L) != 0L;
    }

    /// <summary>Anything lit - a fireplace, or anything with a burning effect area.</summary>
    public static bool Fire(ZDO z)
    {
        GameObject p = PrefabOf(z);
        if (p == null) return false;
        if (p.GetComponent<Fireplace>() != null) return true;
        // Inactive children are searched as well.
        EffectArea ea = p.GetComponentInChildren<EffectArea>(true);
        return ea != null && (ea.m_type & EffectArea.Type.Burning) != 0;
    }

    /// <summary>An enabled ward whose radius (plus 2 m) covers the point.  Returns the builder.</summary>
    public static bool WardOver(ZDO z, Vector3 at, out long creator)
    {
        creator = 0L;
        GameObject p = PrefabOf(z);
        PrivateArea pa = p != null ? p.GetComponent<PrivateArea>() : null;
        if (pa == null) return false;
        // A disabled ward never counts, and creator stays 0.
        if (!z.GetBool(ZDOVars.s_enabled, false)) return false;    // unpowered - no guard
        creator = z.GetLong(ZDOVars.s_creator, 0L);
        // A 32 m ward covers points up to 34 m away.
        return Utils.DistanceXZ(z.GetPosition(), at) <= pa.m_radius + 2f;
    }

    public static int Day => EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
    /// <summary>The network time in seconds.</summary>
    public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
    /// <summary>The day length from the world's own EnvMan (1800 when there is none, at least 60).</summary>
    public static float DayLength => EnvMan.instance != null ? Mathf.Max(60f, EnvMan.instance.m_dayLengthSec) : 1800f;
    public static int WorldSeed => WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;

    public static void Fx(string prefab, Vector3 at)
    {
        GameObject p = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (p != null) UnityEngine.Object.Instantiate(p, at, Quaternion.identity);
    }
    /// <summary>
    /// One decimal in invariant culture. PF and PL return 0 for anything unparsable, which is why
    /// "0" works as a placeholder.
    /// </summary>
    public static string F(float v) => v.ToString("0.0", CultureInfo.InvariantCulture);
    public static float PF(string s) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
    public static long PL(string s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0L;

    /// <summary>Returns the pieces of a world key's value, split on spaces.</summary>
    public static string[] Key(string name) => WorldKeys.Get(name, out string v) && !string.IsNullOrEmpty(v) ? v.Split(' ') : null;

    /// <summary>A ZDOID from its user id and object id as two numbers.</summary>
    public static ZDOID ParseId(string user, string id) => new ZDOID(PL(user), (uint)PL(id));

    /// <summary>
    /// The record of an encounter: the hinted ZDO if it is still the same prefab and carries the id, otherwise
    /// the first indexed ZDO of the prefab that carries the id.  Callers store the found uid back.
    /// </summary>
    public static ZDO Record(string prefab, ZDOID hint, string id)
    {
        ZDOMan zm = ZDOMan.instance;
        if (zm == null || string.IsNullOrEmpty(id)) return null;
        // Prefabs are compared by the stable hash of their name.
        int hash = StringExtensionMethods.GetStableHashCode(prefab);
        if (!hint.IsNone())
        {
            ZDO z = zm.GetZDO(hint);
            // The hint counts only if it is still valid, the same prefab and carries the same id.
            if (z != null && z.IsValid() && z.GetPrefab() == hash && z.GetString("pt.enc.id") == id) return z;
        }
        // Otherwise the first registry match is returned.
        foreach (ZDO z in ZdoRegistry.Of(prefab))
            if (z.GetString("pt.enc.id") == id) return z;
        return null;
    }

    public static ZDO Create(string prefab, Vector3 at, float yaw)
    {
        int hash = StringExtensionMethods.GetStableHashCode(prefab);
        ZDO z = ZDOMan.instance.CreateNewZDO(at, hash);
        z.SetPrefab(hash);
        // Persistent, so the record is saved with the world. The rotation keeps yaw only.
        z.Persistent = true;
        z.Type = ZDO.ObjectType.Default;
        z.SetRotation(Quaternion.Euler(0, yaw, 0));
        return z;
    }

    public static void Destroy(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid()) return;
        // Ownership is first set to this session, then the ZDO is destroyed.
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }
}
