// Stand-in for the host game: ZDOMan, the store of all ZDOs by id and by zone.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = 1L;

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[0];
    private Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private uint m_nextUid = 1u;

    public ZDOMan(int sendQueueSize)
    {
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        AddIfPortal(zdo, prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        m_objectsByID.Remove(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }

    public int NrOfObjects() => m_objectsByID.Count;
    public void ForceSendZDO(ZDOID id) { }
    public void ForceSendZDO(long peerID, ZDOID id) { }

    /// <summary>
    /// One pass over every object fills the list and returns true at once, and index is never read.
    /// The game walks the sectors over several calls and returns false until it has finished.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetPrefab() == hash && !zdos.Contains(zdo)) zdos.Add(zdo);
        return true;
    }

    /// <summary>
    /// The distance and the distant list are ignored. Only objects whose position falls in exactly
    /// this zone are added.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        FindObjects(sector, sectorObjects);
    }

    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited = null)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (zone.x == sector.x && zone.y == sector.y) objects.Add(zdo);
        }
    }

    public List<ZDO> GetPortalList() => new List<ZDO>();
    public void AddIfPortal(ZDO zdo, int prefabHash) { }
    public void HandleDestroyedZDO(ZDOID uid) { }
    public void SendDestroyed() { }
}
