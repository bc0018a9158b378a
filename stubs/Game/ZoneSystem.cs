// Stand-in for the host game: ZoneSystem, the world's zones, locations, ground heights and global keys.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public int m_solidRayMask;
    public enum SpawnMode { Full, Client, Ghost }

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public uint Sector;
        public SectorIndex(uint sector) { Sector = sector; }
        public bool Equals(SectorIndex other) => Sector == other.Sector;
        public override int GetHashCode() => Sector.GetHashCode();
    }

    public class ClearArea
    {
        public Vector3 m_center;
        public float m_radius;

        public ClearArea(Vector3 p, float r)
        {
            m_center = p;
            m_radius = r;
        }
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea;
        public int m_quantity;
        public bool m_unique;
        public string m_group = "";
        public float m_exteriorRadius;
        public float m_interiorRadius;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_minAltitude;
        public float m_maxAltitude;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta;
        public float m_minimumVegetation;
        public float m_maximumVegetation;
        public float m_minDistanceFromSimilar;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public int Hash => m_prefabName.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;

    public float m_waterLevel = 30f;
    public GameObject m_zoneCtrlPrefab;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public HashSet<string> m_tempGlobalKeysSaveClone = new HashSet<string>();
    public List<ClearArea> m_tempClearAreas = new List<ClearArea>();
    public bool LocationsGenerated { get; set; } = true;

    public void Awake() => instance = this;
    public void Start() { }
    public void Update() { }
    public void Load() { }
    public void PrepareSave() => m_tempGlobalKeysSaveClone = new HashSet<string>(m_globalKeys);
    public void SendGlobalKeys() { }
    public void CreateLocationProxy() { }
    public void OnNewPeer(long peerID) { }

    public static Vector2s GetZone(Vector3 point) => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * 64f, 0f, id.y * 64f);
    public static SectorIndex SectorToIndex(int x, int y) => new SectorIndex((uint)((y + 256) * 512 + x + 256));

    /// <summary>
    /// Every point and zone counts as loaded in this stub, while the game's ZoneSystem says true
    /// only for zones whose terrain has been created.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;
    public bool IsZoneLoaded(Vector2s zoneID) => true;
    public bool IsZoneGenerated(Vector2s zoneID) => m_generatedZones.Contains(zoneID);

    /// <summary>
    /// Height comes from WorldGenerator's terrain function (0 when there is none), not from the
    /// game's ray against loaded terrain, so terrain edits and placed objects never change it.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    /// <summary>
    /// Always returns true here, whereas the game's version returns false when its ray hits no
    /// ground.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return true; }
    public float GetHeight(float x, float z) => GetGroundHeight(new Vector3(x, 0f, z));
    public float GetSolidHeight(Vector3 p) => GetGroundHeight(p);
    /// <summary>
    /// heightMargin is ignored and solid height equals ground height here, while the game's version
    /// also hits solid objects such as buildings and can fail.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000) { height = GetGroundHeight(p); return true; }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
    /// <summary>
    /// The value is always 0 in this stub, while the game reads a number stored with the key.
    /// </summary>
    public bool GetGlobalKey(GlobalKeys key, out float value)
    {
        value = 0f;
        return GetGlobalKey(key);
    }
    public bool GetGlobalKey(string name, out string value)
    {
        value = "";
        return GetGlobalKey(name);
    }
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => GlobalKeyAdd(name);
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
    public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true) => m_globalKeys.Add(keyStr.ToLowerInvariant());
    public void RPC_SetGlobalKey(long sender, string name) => GlobalKeyAdd(name);
    public void RPC_RemoveGlobalKey(long sender, string name) => RemoveGlobalKey(name);

    public ZoneLocation GetLocation(int hash) => m_locations.Find(l => l.Hash == hash);
    public ZoneLocation GetLocation(string name) => m_locations.Find(l => l.m_prefabName == name);

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (var kv in m_locationInstances)
            if (kv.Value.m_location != null && kv.Value.m_location.m_prefabName == name) { pos = kv.Value.m_position; return true; }
        pos = Vector3.zero;
        return false;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        foreach (var kv in m_locationInstances)
            if (kv.Value.m_location != null) icons[kv.Value.m_position] = kv.Value.m_location.m_prefabName;
    }

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default;
        float best = float.MaxValue;
        foreach (var li in m_locationInstances.Values)
        {
            if (li.m_location == null || li.m_location.m_prefabName != name) continue;
            float d = Vector3.Distance(li.m_position, point);
            if (d < best) { best = d; closest = li; }
        }
        return best < float.MaxValue;
    }

    /// <summary>
    /// Always gives null and spawns nothing, unlike the game, which creates the location's objects.
    /// </summary>
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode, List<GameObject> spawnedGhostObjects, bool? unused = null) => null;

    public void PlaceLocations(Vector2s zoneID, Vector3 zoneCenterPos, List<ClearArea> clearAreas, SpawnMode mode, List<GameObject> spawnedObjects) { }
    public void PlaceZoneCtrl(Vector2s zoneID, Vector3 zoneCenterPos, SpawnMode mode, List<GameObject> spawnedObjects) { }
}
