// Stand-in for the game (not the real game): a networked object's data record, values stored by hashed key,
// with its prefab, position, rotation, owner and a data revision that counts writes.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stores the object's values in four per-type dictionaries, with bools kept as 0 or 1 in the int
/// table, so a bool and an int under the same key share one entry; each string-keyed overload
/// hashes its name and defers to the int-keyed one. The value, position, rotation and owner setters
/// leave the data revision unchanged when given the current value, while SetConnection stores the
/// link in ZDOExtraData and raises the revision on every call.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private uint m_dataRevision;
    private bool m_valid = true;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_owner = owner;
    }

    internal uint DataRevision
    {
        get { return m_dataRevision; }
    }

    internal bool IsValid()
    {
        return m_valid;
    }

    internal void Invalidate()
    {
        m_valid = false;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    internal void SetPosition(Vector3 position)
    {
        if (m_position == position) return;
        m_position = position;
        m_dataRevision++;
    }

    internal Quaternion GetRotation()
    {
        return m_rotation;
    }

    internal void SetRotation(Quaternion rotation)
    {
        if (m_rotation == rotation) return;
        m_rotation = rotation;
        m_dataRevision++;
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    internal void SetOwner(long owner)
    {
        if (m_owner == owner) return;
        m_owner = owner;
        m_dataRevision++;
    }

    // Owned by this session.
    internal bool IsOwner()
    {
        return m_owner != 0L && ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    }

    internal int GetInt(string name, int defaultValue = 0)
    {
        return GetInt(name.GetStableHashCode(), defaultValue);
    }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    }

    internal float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    }

    internal long GetLong(string name, long defaultValue = 0L)
    {
        return GetLong(name.GetStableHashCode(), defaultValue);
    }

    public string GetString(int hash, string defaultValue = "")
    {
        return m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return GetString(name.GetStableHashCode(), defaultValue);
    }

    // Bools are stored as ints (0 or 1).
    public bool GetBool(int hash, bool defaultValue = false)
    {
        return m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    }

    internal bool GetBool(string name, bool defaultValue = false)
    {
        return GetBool(name.GetStableHashCode(), defaultValue);
    }

    internal void Set(int hash, int value)
    {
        if (m_ints.TryGetValue(hash, out int old) && old == value) return;
        m_ints[hash] = value;
        m_dataRevision++;
    }

    internal void Set(string name, int value)
    {
        Set(name.GetStableHashCode(), value);
    }

    internal void Set(int hash, bool value)
    {
        Set(hash, value ? 1 : 0);
    }

    internal void Set(string name, bool value)
    {
        Set(name.GetStableHashCode(), value ? 1 : 0);
    }

    internal void Set(int hash, float value)
    {
        if (m_floats.TryGetValue(hash, out float old) && old == value) return;
        m_floats[hash] = value;
        m_dataRevision++;
    }

    internal void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    internal void Set(int hash, long value)
    {
        if (m_longs.TryGetValue(hash, out long old) && old == value) return;
        m_longs[hash] = value;
        m_dataRevision++;
    }

    internal void Set(string name, long value)
    {
        Set(name.GetStableHashCode(), value);
    }

    internal void Set(int hash, string value)
    {
        if (m_strings.TryGetValue(hash, out string old) && old == value) return;
        m_strings[hash] = value;
        m_dataRevision++;
    }

    internal void Set(string name, string value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        return ZDOExtraData.GetConnectionZDOID(m_uid, type);
    }

    internal void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        ZDOExtraData.SetConnection(m_uid, type, target);
        m_dataRevision++;
    }
}
