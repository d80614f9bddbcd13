// Stand-in for Valheim's ZDO, ZDOID, ZDOVars, ZDOExtraData and the stable string hash: networked object data stored by key hash.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    public static string RemoveRichTextTags(this string text) => System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");

    /// <summary>FNV-1a over the UTF-16 code units: the same value in every process and session.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            // Valheim computes this hash with a different algorithm than FNV-1a, so every key hash
            // made here differs from the game's and cannot read its saved or networked data; a
            // null string is hashed as the empty string here, whereas Valheim's version throws.
            foreach (char c in str ?? "") { hash = (hash ^ (byte)c) * 16777619; hash = (hash ^ (byte)(c >> 8)) * 16777619; }
            return (int)hash;
        }
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 486187739);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public enum CheetItemStates { Normal, Cheated, Farmed }
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_modifiers = "modifiers".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray, ZDOID }
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3, Target = 16 }

    /// <summary>The ids of every ZDO that holds a value of <paramref name="type"/> under <paramref name="hash"/>.</summary>
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash) =>
        ZDOMan.instance == null ? new List<ZDOID>() : ZDOMan.instance.m_objectsByID.Values.Where(z => z.Has(type, hash)).Select(z => z.m_uid).ToList();
}

public partial class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    long owner;
    int prefab;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    ZDOExtraData.ConnectionType connectionType;
    ZDOID connection;
    readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    readonly Dictionary<int, Vector3> vecs = new Dictionary<int, Vector3>();
    readonly Dictionary<int, Quaternion> quats = new Dictionary<int, Quaternion>();
    readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    readonly Dictionary<int, byte[]> bytes = new Dictionary<int, byte[]>();
    readonly Dictionary<int, ZDOID> ids = new Dictionary<int, ZDOID>();
    internal bool valid = true;

    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; this.position = position; }

    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public bool IsValid() => valid;
    void Changed() => DataRevision++;

    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0;
    public bool IsOwner() => owner != 0 && owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid)
    {
        if (owner == uid) return;
        owner = uid;
        OwnerRevision++;
    }
    internal void SetOwnerInternal(long uid) => owner = uid;

    public int GetPrefab() => prefab;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab)
    {
        if (this.prefab == prefab) return;
        this.prefab = prefab;
        Changed();
    }

    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos)
    {
        if (position == pos) return;
        position = pos;
        if (IsOwner()) Changed();
    }
    public Vector2i GetSector() => ZoneSystem.GetZone(position);
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rot)
    {
        if (rotation == rot) return;
        rotation = rot;
        Changed();
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        connectionType = target.IsNone() ? ZDOExtraData.ConnectionType.None : type;
        connection = target;
        Changed();
    }
    public ZDOExtraData.ConnectionType GetConnectionType() => connectionType;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => connectionType == type ? connection : ZDOID.None;

    static void Put<T>(Dictionary<int, T> map, int hash, T value, ZDO zdo)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return;
        map[hash] = value;
        zdo.Changed();
    }
    static T Take<T>(Dictionary<int, T> map, int hash, T fallback) => map.TryGetValue(hash, out T value) ? value : fallback;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(floats, hash, value, this);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(vecs, hash, value, this);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(quats, hash, value, this);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(ints, hash, value, this);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(longs, hash, value, this);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(strings, hash, value ?? "", this);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value)
    {
        if (bytes.TryGetValue(hash, out byte[] old) && value != null && old.AsSpan().SequenceEqual(value)) return;
        if (value == null) { if (bytes.Remove(hash)) Changed(); return; }
        bytes[hash] = (byte[])value.Clone();
        Changed();
    }
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, ZDOID value) => Put(ids, hash, value, this);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(floats, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(vecs, hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(quats, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(ints, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(longs, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(strings, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => bytes.TryGetValue(hash, out byte[] value) ? (byte[])value.Clone() : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public ZDOID GetZDOID(int hash) => Take(ids, hash, ZDOID.None);

    internal bool Has(ZDOExtraData.Type type, int hash) => type switch
    {
        ZDOExtraData.Type.Float => floats.ContainsKey(hash),
        ZDOExtraData.Type.Vec3 => vecs.ContainsKey(hash),
        ZDOExtraData.Type.Quat => quats.ContainsKey(hash),
        ZDOExtraData.Type.Int => ints.ContainsKey(hash),
        ZDOExtraData.Type.Long => longs.ContainsKey(hash),
        ZDOExtraData.Type.String => strings.ContainsKey(hash),
        ZDOExtraData.Type.ByteArray => bytes.ContainsKey(hash),
        _ => ids.ContainsKey(hash),
    };

    /// <summary>Writes the object's state (prefab, transform, flags, connection and every value).</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(prefab);
        pkg.Write(position);
        pkg.Write(rotation);
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((sbyte)Type);
        pkg.Write((byte)connectionType);
        pkg.Write(connection);
        WriteMap(pkg, floats, pkg.Write);
        WriteMap(pkg, vecs, pkg.Write);
        WriteMap(pkg, quats, pkg.Write);
        WriteMap(pkg, ints, pkg.Write);
        WriteMap(pkg, longs, pkg.Write);
        WriteMap(pkg, strings, pkg.Write);
        WriteMap(pkg, bytes, pkg.Write);
        WriteMap(pkg, ids, pkg.Write);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        prefab = pkg.ReadInt();
        position = pkg.ReadVector3();
        rotation = pkg.ReadQuaternion();
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadSByte();
        connectionType = (ZDOExtraData.ConnectionType)pkg.ReadByte();
        connection = pkg.ReadZDOID();
        ReadMap(pkg, floats, pkg.ReadSingle);
        ReadMap(pkg, vecs, pkg.ReadVector3);
        ReadMap(pkg, quats, pkg.ReadQuaternion);
        ReadMap(pkg, ints, pkg.ReadInt);
        ReadMap(pkg, longs, pkg.ReadLong);
        ReadMap(pkg, strings, pkg.ReadString);
        ReadMap(pkg, bytes, pkg.ReadByteArray);
        ReadMap(pkg, ids, pkg.ReadZDOID);
    }

    static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, Action<T> write)
    {
        pkg.Write(map.Count);
        foreach (var pair in map) { pkg.Write(pair.Key); write(pair.Value); }
    }
    static void ReadMap<T>(ZPackage pkg, Dictionary<int, T> map, Func<T> read)
    {
        map.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) { int key = pkg.ReadInt(); map[key] = read(); }
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + prefab;
}
