// Stand-in for the game (Valheim's assembly): ZDO, ZDOID, ZDOMan, ZDOVars, Vector2s (the networked object store)
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);

    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s v && this == v;
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID o && this == o;
    public override int GetHashCode() => m_userID.GetHashCode() ^ (int)(m_id * 2654435761u);
    public override string ToString() => m_userID + ":" + m_id;
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;

    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2s m_sector;
    private long m_owner;
    private bool m_valid = true;

    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_bytes = new Dictionary<int, byte[]>();

    internal ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }

    public bool IsValid() => m_valid;
    internal void Invalidate() => m_valid = false;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2s sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        Vector2s old = m_sector;
        m_sector = sector;
        if (m_valid && ZDOMan.instance != null) ZDOMan.instance.SectorChanged(this, old, sector);
    }

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public Vector2s GetSector() => m_sector;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);

    public void Set(int hash, byte[] bytes)
    {
        if (bytes == null)
        {
            m_bytes.Remove(hash);
            return;
        }
        m_bytes[hash] = (byte[])bytes.Clone();
    }

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;
    public bool GetVec3(int hash, out Vector3 value) => m_vec3.TryGetValue(hash, out value);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null)
    {
        return m_bytes.TryGetValue(hash, out byte[] v) ? (byte[])v.Clone() : defaultValue;
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;
}

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2s, HashSet<ZDO>> m_objectsBySector = new Dictionary<Vector2s, HashSet<ZDO>>();
    private readonly List<ZDOID> m_destroySendList = new List<ZDOID>();

    internal ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    internal void Shutdown()
    {
        if (instance == this) instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        AddToSector(zdo, zdo.GetSector());
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone()) return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;
        HandleDestroyedZDO(zdo.m_uid);
        m_destroySendList.Add(zdo.m_uid);
    }

    // The owner tells the others which ZDOs it destroyed; here the packet goes round the one process.
    internal void SendDestroyed()
    {
        if (m_destroySendList.Count == 0) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_destroySendList.Count);
        foreach (ZDOID id in m_destroySendList) pkg.Write(id);
        m_destroySendList.Clear();
        pkg.SetPos(0);
        RPC_DestroyZDO(m_sessionID, pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            HandleDestroyedZDO(pkg.ReadZDOID());
        }
    }

    private void HandleDestroyedZDO(ZDOID id)
    {
        if (!m_objectsByID.TryGetValue(id, out ZDO zdo)) return;
        m_objectsByID.Remove(id);
        RemoveFromSector(zdo, zdo.GetSector());
        zdo.Invalidate();
        if (ZNetScene.instance != null) ZNetScene.instance.OnZDODestroyed(zdo);
    }

    // Valheim's sector grid covers sectors -256..255 on each axis; everything outside it shares
    // one bucket, so a query for an outside sector returns that whole bucket: it is the asked-for
    // sector (all its objects are near) and every sector of the distant ring too (its distant
    // objects go to the distant list as well).
    internal static bool IsOutsideGrid(Vector2s s)
    {
        return s.x < -256 || s.x > 255 || s.y < -256 || s.y > 255;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindSectorObjects(Vector2s sector, SimulationDistance simulationDistance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects = null)
    {
        if (IsOutsideGrid(sector))
        {
            foreach (KeyValuePair<Vector2s, HashSet<ZDO>> entry in m_objectsBySector)
            {
                if (!IsOutsideGrid(entry.Key)) continue;
                foreach (ZDO zdo in entry.Value)
                {
                    sectorObjects.Add(zdo);
                    if (zdo.Distant && distantSectorObjects != null) distantSectorObjects.Add(zdo);
                }
            }
            return;
        }

        int near = simulationDistance.NearSimulationDistance;
        int total = simulationDistance.TotalSimulationDistance;
        ZoneSystem zs = ZoneSystem.instance;
        for (int dy = -total; dy <= total; dy++)
        {
            for (int dx = -total; dx <= total; dx++)
            {
                Vector2s s = new Vector2s(sector.x + dx, sector.y + dy);
                if (IsOutsideGrid(s) || !m_objectsBySector.TryGetValue(s, out HashSet<ZDO> list)) continue;
                int cheb = Math.Max(Math.Abs(dx), Math.Abs(dy));
                bool inNear = cheb <= near && (simulationDistance.IsClassic || zs == null || zs.ZonesWithinRadius(sector, s, near, false));
                bool inTotal = inNear || (simulationDistance.IsClassic || zs == null || zs.ZonesWithinRadius(sector, s, total, true));
                if (!inNear && !inTotal) continue;
                foreach (ZDO zdo in list)
                {
                    if (inNear) sectorObjects.Add(zdo);
                    else if (zdo.Distant) (distantSectorObjects ?? sectorObjects).Add(zdo);
                }
            }
        }
    }

    internal HashSet<ZDO> GetSectorObjects(Vector2s sector)
    {
        return m_objectsBySector.TryGetValue(sector, out HashSet<ZDO> set) ? set : null;
    }

    internal IEnumerable<ZDO> AllZDOs() => m_objectsByID.Values;

    internal void SectorChanged(ZDO zdo, Vector2s from, Vector2s to)
    {
        RemoveFromSector(zdo, from);
        AddToSector(zdo, to);
    }

    private void AddToSector(ZDO zdo, Vector2s sector)
    {
        if (!m_objectsBySector.TryGetValue(sector, out HashSet<ZDO> set))
        {
            set = new HashSet<ZDO>();
            m_objectsBySector[sector] = set;
        }
        set.Add(zdo);
    }

    private void RemoveFromSector(ZDO zdo, Vector2s sector)
    {
        if (m_objectsBySector.TryGetValue(sector, out HashSet<ZDO> set))
        {
            set.Remove(zdo);
            if (set.Count == 0) m_objectsBySector.Remove(sector);
        }
    }
}
