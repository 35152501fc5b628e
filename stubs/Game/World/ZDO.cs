// Stand-in for the game (not the game): ZDOID, ZDO, ZDOVars, StringExtensionMethods, Vector2s, Vector2i.
// A ZDO is a plain per-object key/value store; keys are names or their stable hashes.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit FNV-1a hash of the string's UTF-16 code units.</summary>
    public static int GetStableHashCode(this string str)
    {
        // A null string gives 0 in this stub, where the game's version throws on null. The values
        // also come from FNV-1a rather than the game's own hash, so a name hashed here does not
        // match the number the game stores for it.
        if (str == null) return 0;
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

/// <summary>Zone coordinate (64 m zones).</summary>
public struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

/// <summary>Integer pair (inventory grid positions).</summary>
public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID : IEquatable<ZDOID>
{
    readonly long userID;
    readonly uint id;

    public ZDOID(long userID, uint id) { this.userID = userID; this.id = id; }

    public static ZDOID None => default;
    public long UserID => userID;
    public uint ID => id;
    public bool IsNone() => userID == 0 && id == 0;

    public bool Equals(ZDOID o) => userID == o.userID && id == o.id;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => unchecked(userID.GetHashCode() * 397 ^ (int)id);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => userID + ":" + id;
}

/// <summary>Well-known ZDO keys.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_helmetItem = "helmetItem".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_scale = "scale".GetStableHashCode();
    public static readonly int s_TCData = "TCData".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;

    readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    readonly Dictionary<int, Vector3> vecs = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Quaternion> quats = new Dictionary<int, Quaternion>();
    readonly Dictionary<int, byte[]> bytes = new Dictionary<int, byte[]>();
    readonly Dictionary<int, ZDOID> ids = new Dictionary<int, ZDOID>();

    long owner;
    int prefab;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    internal bool valid = true;

    public bool Persistent { get; set; } = true;
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    /// <summary>True while a scene instance exists for this ZDO (set by ZNetScene).</summary>
    public bool Created { get; internal set; }
    public uint DataRevision { get; private set; }

    public ZDO(ZDOID uid, Vector3 pos) { m_uid = uid; position = pos; }

    public bool IsValid() => valid;

    void Changed() { DataRevision++; }

    // ---- owner
    public long GetOwner() => owner;
    public void SetOwner(long uid) { owner = uid; }
    public bool IsOwner() => owner == ZDOMan.GetSessionID();

    // ---- identity / transform
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) { prefab = hash; Changed(); }
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos)
    {
        if (position == pos) return;
        position = pos;
        Changed();
        ZDOMan.instance?.ZDOMoved(this);
    }
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot) { rotation = rot; Changed(); }
    public Vector2s GetSector() => ZoneSystem.GetZone(position);

    // ---- setters
    public void Set(int hash, int value) { ints[hash] = value; Changed(); }
    public void Set(int hash, long value) { longs[hash] = value; Changed(); }
    public void Set(int hash, float value) { floats[hash] = value; Changed(); }
    public void Set(int hash, bool value) { Set(hash, value ? 1 : 0); }
    public void Set(int hash, string value) { strings[hash] = value; Changed(); }
    public void Set(int hash, Vector3 value) { vecs[hash] = value; Changed(); }
    public void Set(int hash, Quaternion value) { quats[hash] = value; Changed(); }
    public void Set(int hash, byte[] value) { bytes[hash] = value; Changed(); }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);

    // ---- getters
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => vecs.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    public override string ToString() => "ZDO " + m_uid + " prefab " + prefab;
}
