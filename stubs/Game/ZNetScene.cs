// Stand-in for the host game: ZNetScene, the registry of networked prefabs and of the live objects made from them.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>The game wakes its prefab registry here; the plug-in adds its prefabs after it.</summary>
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// These are empty, so no objects are spawned or removed for ZDOs coming into range, unlike the
    /// game. A live object exists only if CreateObject or SpawnObject is called, or the object is
    /// otherwise instantiated.
    /// </summary>
    public void Update() { }
    public void CreateDestroyObjects() { }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        foreach (GameObject go in m_prefabs)
            if (go != null && go.name.GetStableHashCode() == hash) { m_namedPrefabs[hash] = go; return go; }
        return null;
    }

    public int GetPrefabHash(GameObject go) => Utils.GetPrefabName(go).GetStableHashCode();

    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;

    internal void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;

    public GameObject FindInstance(ZDOID id)
    {
        foreach (var kv in m_instances)
            if (kv.Key.m_uid == id && kv.Value != null) return kv.Value.gameObject;
        return null;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        return go;
    }

    public GameObject SpawnObject(Vector3 pos, Quaternion rot, GameObject prefab) => UnityEngine.Object.Instantiate(prefab, pos, rot);

    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }
}
