// Stand-in for the game (Valheim's assembly): ZoneSystem (64 m zones, ground height, locations, vegetation), WorldGenerator, BiomeSector
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enable = true;
        public int m_min = 1;
        public int m_max = 3;
    }

    internal const float ZoneSize = 64f;
    internal const float WaterLevel = 30f;

    public static ZoneSystem instance { get; private set; }

    public GameObject m_zonePrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public int m_activeArea = 2;
    public int m_activeDistantArea = 2;

    private readonly Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    private readonly HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly Dictionary<string, Vector3> m_locationIcons = new Dictionary<string, Vector3>();
    private readonly List<KeyValuePair<Vector3, float>> m_clearAreas = new List<KeyValuePair<Vector3, float>>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_zonePrefab == null) return;
        foreach (Vector3 refPos in ReferencePositions())
        {
            Vector2s centre = GetZone(refPos);
            for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            {
                for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                {
                    Vector2s zone = new Vector2s(centre.x + dx, centre.y + dy);
                    if (!m_zones.ContainsKey(zone)) LoadZone(zone);
                }
            }
        }
    }

    // Where zones are kept loaded: this process's reference position and every peer's.
    internal List<Vector3> ReferencePositions()
    {
        List<Vector3> list = new List<Vector3>();
        if (ZNet.instance == null) return list;
        list.Add(ZNet.instance.GetReferencePosition());
        foreach (ZNetPeer peer in ZNet.instance.GetPeers()) list.Add(peer.m_refPos);
        return list;
    }

    private void LoadZone(Vector2s zone)
    {
        Vector3 pos = GetZonePos(zone);
        GameObject root = Instantiate(m_zonePrefab, pos, Quaternion.identity);
        root.name = "_Zone " + zone.x + "," + zone.y;
        m_zones[zone] = root;
        if (m_generatedZones.Add(zone))
        {
            Heightmap hmap = root.GetComponentInChildren<Heightmap>();
            PlaceVegetation(zone, pos, hmap, new List<GameObject>());
        }
    }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize);
        int y = Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize);
        return new Vector2s(x, y);
    }

    public static Vector3 GetZonePos(Vector2s id)
    {
        return new Vector3(id.x * ZoneSize, 0f, id.y * ZoneSize);
    }

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zoneID) => m_zones.ContainsKey(zoneID);

    public bool IsActiveAreaLoaded()
    {
        if (ZNet.instance == null) return false;
        Vector2s centre = GetZone(ZNet.instance.GetReferencePosition());
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
        {
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            {
                if (!m_zones.ContainsKey(new Vector2s(centre.x + dx, centre.y + dy))) return false;
            }
        }
        return true;
    }

    // The circular ring test: zone b lies within radius zones of zone a.
    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool distant)
    {
        int dx = a.x - b.x;
        int dy = a.y - b.y;
        return dx * dx + dy * dy <= radius * radius + radius;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm == null)
        {
            height = p.y;
            return false;
        }
        height = hm.GetWorldHeight(p);
        return true;
    }

    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        return m_locationIcons.TryGetValue(name, out pos);
    }

    internal void SetLocationIcon(string name, Vector3 pos, float clearRadius)
    {
        m_locationIcons[name] = pos;
        m_clearAreas.Add(new KeyValuePair<Vector3, float>(pos, clearRadius));
    }

    // A few of each vegetation prefab per zone, laid out from the zone id so the same zone always
    // grows the same plants; nothing grows in water or in a location's clearing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceVegetation(Vector2s zoneID, Vector3 zoneCenterPos, Heightmap hmap, List<GameObject> spawnedObjects)
    {
        // In this stub the seed comes from the zone id alone, so a zone grows the same plants in
        // every world, and an entry has no biome or altitude limits; Valheim mixes the world seed
        // into the zone's seed, and its vegetation entries carry biome and altitude limits.
        System.Random rng = new System.Random(zoneID.x * 73856093 ^ zoneID.y * 19349663 ^ 0x5eed);
        foreach (ZoneVegetation veg in m_vegetation)
        {
            if (veg == null || !veg.m_enable || veg.m_prefab == null) continue;
            int count = rng.Next(veg.m_min, veg.m_max + 1);
            for (int i = 0; i < count; i++)
            {
                float lx = (float)(rng.NextDouble() * 60.0 - 30.0);
                float lz = (float)(rng.NextDouble() * 60.0 - 30.0);
                float yaw = (float)(rng.NextDouble() * 360.0);
                Vector3 pos = new Vector3(zoneCenterPos.x + lx, 0f, zoneCenterPos.z + lz);
                pos.y = hmap != null ? hmap.GetWorldHeight(pos) : WorldGenerator.instance.GetHeight(pos.x, pos.z);
                if (pos.y < WaterLevel + 0.5f || InClearArea(pos)) continue;
                GameObject go = Instantiate(veg.m_prefab, pos, Quaternion.Euler(0f, yaw, 0f));
                if (spawnedObjects != null) spawnedObjects.Add(go);
            }
        }
    }

    private bool InClearArea(Vector3 p)
    {
        foreach (KeyValuePair<Vector3, float> area in m_clearAreas)
        {
            float dx = p.x - area.Key.x;
            float dz = p.z - area.Key.z;
            if (dx * dx + dz * dz < area.Value * area.Value) return true;
        }
        return false;
    }
}

public class BiomeTypeData
{
    public Heightmap.Biome Biome;
}

public class BiomeSector
{
    public Heightmap.Biome Biome;
    public BiomeTypeData BiomeType;
}

public class WorldGenerator
{
    // Everything east of this is the flat sky-region plane.
    internal const float SkyRegionX = 25000f;
    internal const float SkyRegionHeight = 31f;

    public static WorldGenerator instance { get; private set; }

    private readonly Dictionary<Heightmap.Biome, BiomeSector> m_sectors = new Dictionary<Heightmap.Biome, BiomeSector>();

    internal WorldGenerator()
    {
        instance = this;
    }

    internal void Shutdown()
    {
        if (instance == this) instance = null;
    }

    // Gentle hills around 40 m (water is at 30 m) that blend into a flat plane in the sky region.
    public float GetHeight(float wx, float wy)
    {
        // In this stub the ground is a fixed formula with no world seed, so every world has the
        // same hills; Valheim's world generator builds its heights from noise offset by the world
        // seed.
        float hills = 40f
            + 3f * Mathf.Sin(wx * 0.011f + 0.7f) * Mathf.Cos(wy * 0.009f - 0.3f)
            + 1.5f * Mathf.Sin((wx + wy) * 0.02f)
            + 0.5f * Mathf.Sin(wx * 0.05f) * Mathf.Sin(wy * 0.043f);
        float t = Mathf.Clamp01((wx - (SkyRegionX - 1000f)) / 1000f);
        t = t * t * (3f - 2f * t);
        return Mathf.Lerp(hills, SkyRegionHeight, t);
    }

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // In this stub only two biomes exist, split at SkyRegionX; Valheim's world generator
        // places many biomes by position across the world, among them Black Forest, Swamp,
        // Mountain, Plains, Mistlands and Ocean.
        return point.x > SkyRegionX ? Heightmap.Biome.AshLands : Heightmap.Biome.Meadows;
    }

    public BiomeSector GetBiomeSector(Vector3 point, bool unused)
    {
        Heightmap.Biome biome = GetBiome(point);
        if (!m_sectors.TryGetValue(biome, out BiomeSector sector))
        {
            sector = new BiomeSector { Biome = biome, BiomeType = new BiomeTypeData { Biome = biome } };
            m_sectors[biome] = sector;
        }
        return sector;
    }
}
