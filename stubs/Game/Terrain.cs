// Stand-in for the game (Valheim's assembly): Heightmap, TerrainComp (terrain compiler), TerrainOp, TerrainModifier, ClutterSystem
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    // The natural (world-generator) heights of the vertex grid, relative to the heightmap's y.
    public class BuildData
    {
        public int m_width;
        public List<float> m_baseHeights = new List<float>();
    }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private static readonly Dictionary<Vector2s, Heightmap> s_byZone = new Dictionary<Vector2s, Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public GameObject m_terrainCompilerPrefab;
    // Frames until the pending rebuild; 0 when the surface is up to date.
    public int m_doLateUpdate;

    [NonSerialized] private BuildData m_buildData;
    [NonSerialized] private float[] m_heights;

    [NonSerialized] private Vector2s m_zone;

    private void Awake()
    {
        m_zone = ZoneSystem.GetZone(transform.position);
        s_heightmaps.Add(this);
        s_byZone[m_zone] = this;
        Generate();
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
        if (s_byZone.TryGetValue(m_zone, out Heightmap hm) && ReferenceEquals(hm, this)) s_byZone.Remove(m_zone);
    }

    private void Generate()
    {
        int size = m_width + 1;
        int half = m_width / 2;
        Vector3 pos = transform.position;
        m_buildData = new BuildData { m_width = m_width };
        for (int vy = 0; vy < size; vy++)
        {
            for (int vx = 0; vx < size; vx++)
            {
                float wx = pos.x + (vx - half) * m_scale;
                float wz = pos.z + (vy - half) * m_scale;
                float h = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(wx, wz) : 0f;
                m_buildData.m_baseHeights.Add(h - pos.y);
            }
        }
        Regenerate();
    }

    // Rebuilds the surface: natural height plus the zone compiler's level and smooth deltas.
    private void Regenerate()
    {
        m_doLateUpdate = 0;
        int count = (m_width + 1) * (m_width + 1);
        if (m_heights == null || m_heights.Length != count) m_heights = new float[count];
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        for (int i = 0; i < count; i++)
        {
            float h = m_buildData.m_baseHeights[i];
            if (comp != null) h += comp.GetLevelDelta(i) + comp.GetSmoothDelta(i);
            m_heights[i] = h;
        }
    }

    private void LateUpdate()
    {
        if (m_doLateUpdate <= 0) return;
        m_doLateUpdate--;
        if (m_doLateUpdate == 0) Regenerate();
    }

    // delay 0 rebuilds now; otherwise after that many frames.
    public void Poke(int delay, bool unused)
    {
        if (delay <= 0)
        {
            Regenerate();
            return;
        }
        m_doLateUpdate = m_doLateUpdate > 0 ? Math.Min(m_doLateUpdate, delay) : delay;
    }

    public float GetHeight(int x, int y)
    {
        return m_heights[y * (m_width + 1) + x];
    }

    internal float GetBaseHeight(int i) => m_buildData.m_baseHeights[i];

    // World height at a point over this heightmap, interpolated between the four vertices around it.
    internal float GetWorldHeight(Vector3 p)
    {
        Vector3 pos = transform.position;
        float fx = Mathf.Clamp((p.x - pos.x) / m_scale + m_width / 2, 0f, m_width);
        float fy = Mathf.Clamp((p.z - pos.z) / m_scale + m_width / 2, 0f, m_width);
        int x0 = Math.Min((int)fx, m_width - 1);
        int y0 = Math.Min((int)fy, m_width - 1);
        float tx = fx - x0;
        float ty = fy - y0;
        float a = Mathf.Lerp(GetHeight(x0, y0), GetHeight(x0 + 1, y0), tx);
        float b = Mathf.Lerp(GetHeight(x0, y0 + 1), GetHeight(x0 + 1, y0 + 1), tx);
        return pos.y + Mathf.Lerp(a, b, ty);
    }

    private bool Overlaps(Vector3 p, float radius)
    {
        Vector3 pos = transform.position;
        float half = m_width / 2 * m_scale;
        float dx = Mathf.Max(0f, Mathf.Abs(p.x - pos.x) - half);
        float dz = Mathf.Max(0f, Mathf.Abs(p.z - pos.z) - half);
        return dx * dx + dz * dz <= radius * radius;
    }

    public static Heightmap FindHeightmap(Vector3 point)
    {
        return s_byZone.TryGetValue(ZoneSystem.GetZone(point), out Heightmap hm) && hm != null ? hm : null;
    }

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps)
    {
        foreach (Heightmap hm in s_heightmaps)
        {
            if (hm != null && hm.Overlaps(point, radius)) heightmaps.Add(hm);
        }
    }

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap hm = FindHeightmap(worldPos);
        if (hm == null)
        {
            height = 0f;
            return false;
        }
        height = hm.GetWorldHeight(worldPos);
        return true;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        TerrainComp comp = TerrainComp.FindTerrainCompiler(transform.position);
        if (comp != null) return comp;
        GameObject go = Instantiate(m_terrainCompilerPrefab, transform.position, Quaternion.identity);
        return go.GetComponent<TerrainComp>();
    }

    // Whether the modifier's level or smooth stamp reaches this heightmap.
    public bool TerrainVSModifier(TerrainModifier modifier)
    {
        float radius = Mathf.Max(modifier.m_level ? modifier.m_levelRadius : 0f, modifier.m_smooth ? modifier.m_smoothRadius : 0f);
        return Overlaps(modifier.transform.position, radius);
    }
}

public class TerrainComp : MonoBehaviour
{
    private const float LevelMaxDelta = 8f;
    private const float SmoothMaxDelta = 1f;

    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    public int m_width = 64;

    [NonSerialized] private ZNetView m_nview;
    [NonSerialized] private Heightmap m_hmap;
    [NonSerialized] private bool[] m_modifiedHeight;
    [NonSerialized] private float[] m_levelDelta;
    [NonSerialized] private float[] m_smoothDelta;
    [NonSerialized] private bool[] m_modifiedPaint;
    [NonSerialized] private Color[] m_paintMask;

    // A compiler that arrives for a zone that already has one takes its place: the older one and
    // its ZDO are removed and the zone is rebuilt from the newcomer's own saved data.
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        int count = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[count];
        m_levelDelta = new float[count];
        m_smoothDelta = new float[count];
        m_modifiedPaint = new bool[count];
        m_paintMask = new Color[count];
        TerrainComp old = FindTerrainCompiler(transform.position);
        if (old != null && old != this)
        {
            s_instances.Remove(old);
            System.Console.WriteLine("TerrainComp: a second terrain compiler arrived for zone " + ZoneSystem.GetZone(transform.position) + " and replaced the one there");
            ZNetView oldView = old.GetComponent<ZNetView>();
            if (oldView != null) oldView.ClaimOwnership();
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(old.gameObject);
            else Destroy(old.gameObject);
        }
        s_instances.Add(this);
        Load();
        Heightmap hm = Hmap;
        if (hm != null) hm.Poke(0, false);
    }

    private void OnDestroy()
    {
        bool wasCurrent = s_instances.Remove(this);
        Heightmap hm = m_hmap;
        if (wasCurrent && hm != null) hm.Poke(1, false);
    }

    private Heightmap Hmap
    {
        get
        {
            if (m_hmap == null) m_hmap = Heightmap.FindHeightmap(transform.position);
            return m_hmap;
        }
    }

    public static TerrainComp FindTerrainCompiler(Vector3 pos)
    {
        Vector2s zone = ZoneSystem.GetZone(pos);
        foreach (TerrainComp comp in s_instances)
        {
            if (comp != null && ZoneSystem.GetZone(comp.transform.position) == zone) return comp;
        }
        return null;
    }

    internal float GetLevelDelta(int i) => m_levelDelta[i];
    internal float GetSmoothDelta(int i) => m_smoothDelta[i];

    // Applies a terrain op to this zone: level within m_levelRadius to the op's height (the cut or
    // fill limited to 8 m from natural ground), smooth toward it within m_smoothRadius (at most 1 m
    // per vertex), paint within m_paintRadius.
    public void ApplyOperation(TerrainOp modifier)
    {
        Heightmap hm = Hmap;
        if (hm == null) return;
        TerrainOp.Settings s = modifier.m_settings;
        Vector3 p = modifier.transform.position;
        float target = p.y + s.m_levelOffset;
        Vector3 hmPos = hm.transform.position;
        int size = m_width + 1;
        int half = m_width / 2;
        bool changed = false;
        for (int vy = 0; vy < size; vy++)
        {
            for (int vx = 0; vx < size; vx++)
            {
                int i = vy * size + vx;
                float dx = hmPos.x + (vx - half) * hm.m_scale - p.x;
                float dz = hmPos.z + (vy - half) * hm.m_scale - p.z;
                float d = s.m_square ? Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz)) : Mathf.Sqrt(dx * dx + dz * dz);
                float natural = hm.GetBaseHeight(i) + hmPos.y;
                if (s.m_level && d <= s.m_levelRadius)
                {
                    m_levelDelta[i] = Mathf.Clamp(target - natural, -LevelMaxDelta, LevelMaxDelta);
                    m_smoothDelta[i] = 0f;
                    m_modifiedHeight[i] = true;
                    changed = true;
                }
                else if (s.m_smooth && d <= s.m_smoothRadius && s.m_smoothRadius > 0f)
                {
                    float current = natural + m_levelDelta[i] + m_smoothDelta[i];
                    float w = 1f - d / s.m_smoothRadius;
                    float wanted = Mathf.Lerp(current, target, w);
                    m_smoothDelta[i] = Mathf.Clamp(wanted - natural - m_levelDelta[i], -SmoothMaxDelta, SmoothMaxDelta);
                    m_modifiedHeight[i] = true;
                    changed = true;
                }
                if (s.m_paintCleared && s.m_paintRadius > 0f && d <= s.m_paintRadius)
                {
                    m_modifiedPaint[i] = true;
                    m_paintMask[i] = PaintColor(s.m_paintType);
                    changed = true;
                }
            }
        }
        if (!changed) return;
        Save();
        hm.Poke(1, false);
    }

    private static Color PaintColor(TerrainModifier.PaintType type)
    {
        switch (type)
        {
            case TerrainModifier.PaintType.Dirt: return new Color(1f, 0f, 0f, 1f);
            case TerrainModifier.PaintType.Cultivate: return new Color(0f, 1f, 0f, 1f);
            case TerrainModifier.PaintType.Paved: return new Color(0f, 0f, 1f, 1f);
            default: return new Color(0f, 0f, 0f, 0f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        int count = m_levelDelta.Length;
        pkg.Write(count);
        for (int i = 0; i < count; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i] || m_levelDelta[i] != 0f || m_smoothDelta[i] != 0f)
            {
                pkg.Write(true);
                pkg.Write(m_levelDelta[i]);
                pkg.Write(m_smoothDelta[i]);
            }
            else
            {
                pkg.Write(false);
            }
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i])
            {
                Color c = m_paintMask[i];
                pkg.Write(c.r);
                pkg.Write(c.g);
                pkg.Write(c.b);
                pkg.Write(c.a);
            }
        }
        m_nview.GetZDO().Set("TCData", pkg.GetArray());
    }

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        byte[] data = m_nview.GetZDO().GetByteArray("TCData");
        if (data == null) return;
        ZPackage pkg = new ZPackage(data);
        int count = pkg.ReadInt();
        if (count != m_levelDelta.Length) return;
        for (int i = 0; i < count; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            if (pkg.ReadBool())
            {
                m_levelDelta[i] = pkg.ReadSingle();
                m_smoothDelta[i] = pkg.ReadSingle();
            }
            m_modifiedPaint[i] = pkg.ReadBool();
            if (m_modifiedPaint[i])
            {
                m_paintMask[i] = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            }
        }
    }
}

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType
    {
        Dirt,
        Cultivate,
        Paved,
        Reset,
    }

    public bool m_level;
    public float m_levelRadius = 2f;
    public bool m_smooth;
    public float m_smoothRadius = 2f;
}

// An op applies itself to the terrain compilers of the zones it reaches when it becomes active,
// then removes itself.
public class TerrainOp : MonoBehaviour
{
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public bool m_paintCleared = true;
        public float m_paintRadius = 2f;
        public TerrainModifier.PaintType m_paintType;

        public float GetRadius()
        {
            float r = 0f;
            if (m_level) r = Mathf.Max(r, m_levelRadius);
            if (m_smooth) r = Mathf.Max(r, m_smoothRadius);
            if (m_paintCleared) r = Mathf.Max(r, m_paintRadius);
            return r;
        }
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        float radius = m_settings.GetRadius();
        if (m_settings.m_square) radius *= 1.4142136f;
        List<Heightmap> heightmaps = new List<Heightmap>();
        Heightmap.FindHeightmap(transform.position, radius, heightmaps);
        foreach (Heightmap hm in heightmaps)
        {
            TerrainComp comp = hm.GetAndCreateTerrainCompiler();
            if (comp != null) comp.ApplyOperation(this);
        }
        Destroy(gameObject);
    }
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance { get; private set; }

    // Patches of grass to rebuild on the next frame.
    private readonly List<KeyValuePair<Vector3, float>> m_resetAreas = new List<KeyValuePair<Vector3, float>>();
    private int m_resetCount;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ResetGrass(Vector3 center, float radius)
    {
        m_resetAreas.Add(new KeyValuePair<Vector3, float>(center, radius));
    }

    private void Update()
    {
        if (m_resetAreas.Count == 0) return;
        // This only counts the queued areas and drops them, so no grass is ever rebuilt here,
        // unlike the game's ClutterSystem, which regenerates the grass patches in those areas.
        m_resetCount += m_resetAreas.Count;
        m_resetAreas.Clear();
    }
}
