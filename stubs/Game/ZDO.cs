// Stand-in for the game's ZDO class (host): a networked object's stored data, kept in memory per key hash and value type.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    public uint DataRevision;
    public ushort OwnerRevision;
    internal bool m_destroyed;
    private int m_prefab;
    private long m_owner;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    /// <summary>
    /// In this stub, values live only in this in-memory dictionary. The game's ZDO is also saved
    /// with the world and sent to peers.
    /// </summary>
    private readonly Dictionary<(int, Type), object> m_data = new Dictionary<(int, Type), object>();

    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

    public bool IsValid() => !m_destroyed && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab != prefab) { m_prefab = prefab; DataRevision++; } }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }
    public void SetType(ObjectType type) => Type = type;
    public void SetDistant(bool distant) => Distant = distant;
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (m_owner != uid) { m_owner = uid; OwnerRevision++; } }

    private void Put<T>(int hash, T value) { m_data[(hash, typeof(T))] = value; DataRevision++; }
    private T Read<T>(int hash, T defaultValue) => m_data.TryGetValue((hash, typeof(T)), out var v) ? (T)v : defaultValue;
    public bool RemoveValue<T>(int hash) { bool removed = m_data.Remove((hash, typeof(T))); if (removed) DataRevision++; return removed; }

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, ZDOID value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);

    public int GetInt(string name, int defaultValue = 0) => Read(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Read(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Read(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Read(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => Read(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Read(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Read(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => Read(name.GetStableHashCode(), ZDOID.None);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Read(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Read(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Read(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Read(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Read(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Read(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Read(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Read(hash, defaultValue);
    public ZDOID GetZDOID(int hash) => Read(hash, ZDOID.None);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Read(hash, defaultValue);

    public override string ToString() => "ZDO " + m_uid;
}
