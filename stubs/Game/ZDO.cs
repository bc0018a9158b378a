// Stand-in for the host game: ZDO, a networked object's data (a key-value store that keeps what is set).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public uint OwnerRevision;

    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private ZDOExtraData.ConnectionType m_connectionType;
    private ZDOID m_connection = ZDOID.None;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vecs = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();
    private readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO() { }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    private static int H(string name) => name.GetStableHashCode();
    private void Changed() => DataRevision++;

    public void Set(string name, int value, bool okForNotOwner = false) => Set(H(name), value, okForNotOwner);
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; Changed(); }
    public void Set(string name, long value) => Set(H(name), value);
    public void Set(int hash, long value) { m_longs[hash] = value; Changed(); }
    public void Set(string name, float value) => Set(H(name), value);
    public void Set(int hash, float value) { m_floats[hash] = value; Changed(); }
    public void Set(string name, bool value) => Set(H(name), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, string value) => Set(H(name), value);
    public void Set(int hash, string value) { m_strings[hash] = value; Changed(); }
    public void Set(string name, Vector3 value) => Set(H(name), value);
    public void Set(int hash, Vector3 value) { m_vecs[hash] = value; Changed(); }
    public void Set(string name, Quaternion value) => Set(H(name), value);
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; Changed(); }
    public void Set(string name, byte[] bytes) => Set(H(name), bytes);
    public void Set(int hash, byte[] bytes) { m_bytes[hash] = bytes; Changed(); }
    public void Set(string name, ZDOID id) => Set(H(name), id);
    public void Set(int hash, ZDOID id) { m_zdoids[hash] = id; Changed(); }

    public int GetInt(string name, int defaultValue = 0) => GetInt(H(name), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(H(name), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(H(name), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(H(name), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(H(name), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(H(name), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vecs.TryGetValue(hash, out var v) ? v : defaultValue;
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(H(name), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(H(name), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_bytes.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetByteArray(int hash, out byte[] value) => m_bytes.TryGetValue(hash, out value);
    public ZDOID GetZDOID(string name) => GetZDOID(H(name));
    public ZDOID GetZDOID(int hash) => m_zdoids.TryGetValue(hash, out var v) ? v : ZDOID.None;

    public bool RemoveInt(int hash) => m_ints.Remove(hash);
    public bool RemoveLong(int hash) => m_longs.Remove(hash);
    public bool RemoveFloat(int hash) => m_floats.Remove(hash);
    public bool RemoveVec3(int hash) => m_vecs.Remove(hash);

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    /// <summary>
    /// This stub only stores the new position and does not raise DataRevision, unlike the game,
    /// which also moves the ZDO into its new sector. FindObjects therefore works out the zone from
    /// the position on every call.
    /// </summary>
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) { m_owner = uid; OwnerRevision++; }
    public void SetOwnerInternal(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    /// <summary>
    /// A ZDO with no owner (zero) counts as owned here. The game reports ownership only when the
    /// owner equals this session's id.
    /// </summary>
    public bool IsOwner() => m_owner == 0L || m_owner == ZDOMan.GetSessionID();
    public bool IsValid() => true;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connectionType == type ? m_connection : ZDOID.None;
    public ZDOExtraData.ConnectionType GetConnectionType() => m_connectionType;
    public void SetConnection(ZDOExtraData.ConnectionType connectionType, ZDOID zid)
    {
        m_connectionType = connectionType;
        m_connection = zid;
    }

    /// <summary>
    /// Only the prefab, position, rotation and the seven typed tables are written here. The ZDOID
    /// table, the owner and the connection are not written, so in this stub they do not survive a
    /// Serialize and Deserialize round trip.
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(m_ints.Count); foreach (var kv in m_ints) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_longs.Count); foreach (var kv in m_longs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_floats.Count); foreach (var kv in m_floats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_strings.Count); foreach (var kv in m_strings) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_vecs.Count); foreach (var kv in m_vecs) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_quats.Count); foreach (var kv in m_quats) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        pkg.Write(m_bytes.Count); foreach (var kv in m_bytes) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
    }

    /// <summary>
    /// Entries read here are merged into the existing tables, which are not cleared first, so keys
    /// already set and absent from the package stay as they were.
    /// </summary>
    public void Deserialize(ZPackage pkg)
    {
        m_prefab = pkg.ReadInt();
        m_position = pkg.ReadVector3();
        m_rotation = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) m_vecs[pkg.ReadInt()] = pkg.ReadVector3();
        for (int n = pkg.ReadInt(); n > 0; n--) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        for (int n = pkg.ReadInt(); n > 0; n--) m_bytes[pkg.ReadInt()] = pkg.ReadByteArray();
        Changed();
    }

    public override string ToString() => m_uid.ToString();
}
