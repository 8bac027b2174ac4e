// Stand-in for the game's ZDO (only the members the plugins use).
using System.Collections.Generic;
using UnityEngine;

// A network object's data: values by key, a string key stored under its stable hash (GetStableHashCode).
public partial class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    /// <summary>
    /// One dictionary holds values of every type, so setting a float under a key replaces an int
    /// there, and a getter of the wrong type returns its default; the game keeps a separate store
    /// per value type.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public static int GetHash(string name)
    {
        return name.GetStableHashCode();
    }

    public void Set(string name, int value) { Set(GetHash(name), value); }
    public void Set(string name, long value) { Set(GetHash(name), value); }
    public void Set(string name, float value) { Set(GetHash(name), value); }
    public void Set(string name, bool value) { Set(GetHash(name), value); }
    public void Set(string name, string value) { Set(GetHash(name), value); }
    public void Set(string name, Vector3 value) { Set(GetHash(name), value); }
    public void Set(int hash, int value) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, float value) { m_values[hash] = value; }
    /// <summary>
    /// A bool is stored as a bool here, so GetInt on the same key returns its default; the game
    /// stores a bool as the int 1 or 0.
    /// </summary>
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public void Set(int hash, Vector3 value) { m_values[hash] = value; }

    public int GetInt(string name, int defaultValue = 0) { return GetInt(GetHash(name), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(GetHash(name), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(GetHash(name), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(GetHash(name), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(GetHash(name), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(GetHash(name), defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue; }
    public long GetLong(int hash, long defaultValue = 0L) { return m_values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue; }
    public float GetFloat(int hash, float defaultValue = 0f) { return m_values.TryGetValue(hash, out object v) && v is float f ? f : defaultValue; }
    public bool GetBool(int hash, bool defaultValue = false) { return m_values.TryGetValue(hash, out object v) && v is bool b ? b : defaultValue; }
    public string GetString(int hash, string defaultValue = "") { return m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return m_values.TryGetValue(hash, out object v) && v is Vector3 p ? p : defaultValue; }
}
