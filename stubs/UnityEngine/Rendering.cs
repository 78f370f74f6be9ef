// Stand-in for UnityEngine: meshes, renderers, materials, textures, lights, cameras, render settings, asset bundles
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Imitates Unity's meshes, renderers, materials, textures, lights, cameras and asset bundles
    /// as plain in-memory data. Meshes hold copied arrays and recompute bounds from their vertices.
    /// MeshFilter.mesh and Renderer.material hand out private copies on first read. Shader.Find
    /// knows only a fixed built-in list plus shaders created here, and Camera walks Object.s_live
    /// to find cameras. Nothing here is drawn or uploaded.
    /// </summary>
    public enum GraphicsDeviceType
    {
        Null,
        Direct3D11,
        Direct3D12,
        OpenGLCore,
        Vulkan,
        Metal
    }

    public enum IndexFormat
    {
        UInt16,
        UInt32
    }

    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}

namespace UnityEngine
{
    // Components listed here are added together with the component carrying the attribute.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        public RequireComponent(Type requiredComponent)
        {
            m_Type0 = requiredComponent;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
        }

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        {
            m_Type0 = requiredComponent;
            m_Type1 = requiredComponent2;
            m_Type2 = requiredComponent3;
        }
    }

    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color[] m_colors = new Color[0];
        private readonly Vector2[][] m_uvs = new Vector2[8][];
        private readonly List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        private Bounds m_bounds;

        public Mesh()
        {
        }

        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;

        /// <summary>
        /// Always true here; in Unity a mesh imported without Read/Write enabled reports false.
        /// </summary>
        public bool isReadable => true;

        public int vertexCount => m_vertices.Length;

        public int subMeshCount => m_subMeshes.Count;

        public Bounds bounds
        {
            get => m_bounds;
            set => m_bounds = value;
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                // No vertex limit follows from indexFormat here; Unity refuses more than 65535
                // vertices while the format is UInt16.
                m_vertices = value == null ? new Vector3[0] : (Vector3[])value.Clone();
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set => m_normals = value == null ? new Vector3[0] : (Vector3[])value.Clone();
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_tangents.Clone();
            set => m_tangents = value == null ? new Vector4[0] : (Vector4[])value.Clone();
        }

        public Color[] colors
        {
            get => (Color[])m_colors.Clone();
            set => m_colors = value == null ? new Color[0] : (Color[])value.Clone();
        }

        public Vector2[] uv
        {
            get => m_uvs[0] == null ? new Vector2[0] : (Vector2[])m_uvs[0].Clone();
            set => m_uvs[0] = value == null ? null : (Vector2[])value.Clone();
        }

        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] sub in m_subMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                m_subMeshes.Clear();
                m_subMeshes.Add(value == null ? new int[0] : (int[])value.Clone());
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            return (int[])m_subMeshes[submesh].Clone();
        }

        public void SetVertices(Vector3[] inVertices)
        {
            vertices = inVertices;
        }

        public void SetNormals(Vector3[] inNormals)
        {
            normals = inNormals;
        }

        public void SetTangents(Vector4[] inTangents)
        {
            tangents = inTangents;
        }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            m_uvs[channel] = uvs == null ? null : (Vector2[])uvs.Clone();
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            while (m_subMeshes.Count <= submesh)
            {
                m_subMeshes.Add(new int[0]);
            }
            // Indices are not checked against vertexCount here; Unity rejects triangles that
            // reference vertices out of range.
            m_subMeshes[submesh] = triangles == null ? new int[0] : (int[])triangles.Clone();
            RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            SetTriangles(triangles == null ? null : triangles.ToArray(), submesh);
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_tangents = new Vector4[0];
            m_colors = new Color[0];
            for (int i = 0; i < m_uvs.Length; i++)
            {
                m_uvs[i] = null;
            }
            m_subMeshes.Clear();
            m_subMeshes.Add(new int[0]);
            m_bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_vertices[0];
            Vector3 max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            Vector3[] result = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_subMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    result[a] += n;
                    result[b] += n;
                    result[c] += n;
                }
            }
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = result[i].normalized;
            }
            m_normals = result;
        }

        // Tangents follow the U direction of uv channel 0; without uvs, any direction perpendicular to the normal.
        public void RecalculateTangents()
        {
            int n = m_vertices.Length;
            Vector3[] sum = new Vector3[n];
            Vector2[] uv0 = m_uvs[0];
            if (uv0 != null && uv0.Length == n)
            {
                foreach (int[] tris in m_subMeshes)
                {
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                        Vector3 e1 = m_vertices[b] - m_vertices[a];
                        Vector3 e2 = m_vertices[c] - m_vertices[a];
                        float du1 = uv0[b].x - uv0[a].x, dv1 = uv0[b].y - uv0[a].y;
                        float du2 = uv0[c].x - uv0[a].x, dv2 = uv0[c].y - uv0[a].y;
                        float det = du1 * dv2 - du2 * dv1;
                        if (Math.Abs(det) < 1e-12f)
                        {
                            continue;
                        }
                        Vector3 t = (e1 * dv2 - e2 * dv1) * (1f / det);
                        sum[a] += t;
                        sum[b] += t;
                        sum[c] += t;
                    }
                }
            }
            Vector4[] result = new Vector4[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 normal = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 t = sum[i] - normal * Vector3.Dot(normal, sum[i]);
                if (t.sqrMagnitude < 1e-12f)
                {
                    t = Vector3.Cross(normal, Math.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.right);
                }
                t = t.normalized;
                result[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
            m_tangents = result;
        }

        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            bool allNormals = true, allTangents = true, allUV = true;
            foreach (CombineInstance ci in combine)
            {
                if (ci.mesh == null)
                {
                    continue;
                }
                int vc = ci.mesh.m_vertices.Length;
                allNormals &= ci.mesh.m_normals.Length == vc;
                allTangents &= ci.mesh.m_tangents.Length == vc;
                allUV &= ci.mesh.m_uvs[0] != null && ci.mesh.m_uvs[0].Length == vc;
            }

            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector4> tans = new List<Vector4>();
            List<Vector2> uvs = new List<Vector2>();
            List<int[]> subs = new List<int[]>();
            List<int> merged = new List<int>();
            foreach (CombineInstance ci in combine)
            {
                Mesh src = ci.mesh;
                if (src == null)
                {
                    continue;
                }
                Matrix4x4 m = ci.transform;
                int vBase = verts.Count;
                for (int i = 0; i < src.m_vertices.Length; i++)
                {
                    verts.Add(useMatrices ? m.MultiplyPoint3x4(src.m_vertices[i]) : src.m_vertices[i]);
                    if (allNormals)
                    {
                        norms.Add(useMatrices ? m.MultiplyVector(src.m_normals[i]).normalized : src.m_normals[i]);
                    }
                    if (allTangents)
                    {
                        Vector4 t = src.m_tangents[i];
                        if (useMatrices)
                        {
                            Vector3 tv = m.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                            t = new Vector4(tv.x, tv.y, tv.z, t.w);
                        }
                        tans.Add(t);
                    }
                    if (allUV)
                    {
                        uvs.Add(src.m_uvs[0][i]);
                    }
                }
                // Every submesh of the source goes into one list; Unity takes only the submesh
                // picked by CombineInstance.subMeshIndex, which this struct lacks.
                List<int> own = new List<int>();
                foreach (int[] tris in src.m_subMeshes)
                {
                    foreach (int index in tris)
                    {
                        own.Add(index + vBase);
                    }
                }
                if (mergeSubMeshes)
                {
                    merged.AddRange(own);
                }
                else
                {
                    subs.Add(own.ToArray());
                }
            }

            Clear();
            m_vertices = verts.ToArray();
            m_normals = allNormals ? norms.ToArray() : new Vector3[0];
            m_tangents = allTangents ? tans.ToArray() : new Vector4[0];
            // Only uv channel 0 carries over and vertex colours are dropped, whereas Unity also
            // merges colours and the other uv channels.
            m_uvs[0] = allUV ? uvs.ToArray() : null;
            m_subMeshes.Clear();
            if (mergeSubMeshes)
            {
                m_subMeshes.Add(merged.ToArray());
            }
            else
            {
                m_subMeshes.AddRange(subs);
                if (m_subMeshes.Count == 0)
                {
                    m_subMeshes.Add(new int[0]);
                }
            }
            RecalculateBounds();
        }

        internal Mesh Copy()
        {
            Mesh copy = new Mesh();
            copy.name = name;
            copy.indexFormat = indexFormat;
            copy.m_vertices = (Vector3[])m_vertices.Clone();
            copy.m_normals = (Vector3[])m_normals.Clone();
            copy.m_tangents = (Vector4[])m_tangents.Clone();
            copy.m_colors = (Color[])m_colors.Clone();
            for (int i = 0; i < m_uvs.Length; i++)
            {
                copy.m_uvs[i] = m_uvs[i] == null ? null : (Vector2[])m_uvs[i].Clone();
            }
            copy.m_subMeshes.Clear();
            foreach (int[] sub in m_subMeshes)
            {
                copy.m_subMeshes.Add((int[])sub.Clone());
            }
            copy.m_bounds = m_bounds;
            return copy;
        }

        // A 1 x 1 x 1 cube centred on the origin, four vertices per face (what CreatePrimitive(Cube) shows).
        internal static Mesh CreateCube()
        {
            Vector3[] faceNormals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.right, Vector3.left };
            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            foreach (Vector3 n in faceNormals)
            {
                Vector3 u = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n);
                Vector3 v = Vector3.Cross(n, u);
                int b = verts.Count;
                verts.Add((n - u - v) * 0.5f);
                verts.Add((n + u - v) * 0.5f);
                verts.Add((n + u + v) * 0.5f);
                verts.Add((n - u + v) * 0.5f);
                for (int i = 0; i < 4; i++)
                {
                    norms.Add(n);
                }
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(0f, 1f));
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            Mesh mesh = new Mesh();
            mesh.name = "Cube";
            mesh.SetVertices(verts.ToArray());
            mesh.SetNormals(norms.ToArray());
            mesh.SetUVs(0, uvs.ToArray());
            mesh.SetTriangles(tris.ToArray(), 0);
            mesh.RecalculateTangents();
            return mesh;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public class MeshFilter : Component
    {
        [NonSerialized] private Mesh m_instance;

        public Mesh sharedMesh { get; set; }

        // The first read makes a copy owned by this filter, as the engine does.
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !ReferenceEquals(sharedMesh, m_instance))
                {
                    m_instance = sharedMesh.Copy();
                    m_instance.name = sharedMesh.name + " Instance";
                    sharedMesh = m_instance;
                }
                return sharedMesh;
            }
            set
            {
                m_instance = value;
                sharedMesh = value;
            }
        }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        // Materials this renderer made (or was given) as its own; a copy of the object shares them until read again.
        [NonSerialized] private readonly List<Material> m_own = new List<Material>();

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }
                m_materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // The first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (m_materials.Length == 0)
                {
                    return null;
                }
                OwnSlot(0);
                return m_materials[0];
            }
            set
            {
                sharedMaterial = value;
                m_own.Add(value);
            }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_materials.Length; i++)
                {
                    OwnSlot(i);
                }
                return (Material[])m_materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                m_own.AddRange(m_materials);
            }
        }

        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            // Renderers other than MeshRenderer report a zero-size box at the object's position;
            // Unity's bounds cover the drawn geometry.
            return new Bounds(transform.position, Vector3.zero);
        }

        private void OwnSlot(int i)
        {
            Material shared = m_materials[i];
            if (shared == null || m_own.Contains(shared))
            {
                return;
            }
            Material copy = new Material(shared);
            copy.name = shared.name + " (Instance)";
            m_materials[i] = copy;
            m_own.Add(copy);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds WorldBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null)
            {
                return base.WorldBounds();
            }
            Bounds local = filter.sharedMesh.bounds;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = local.center;
            Vector3 e = local.extents;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3(
                    c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y),
                    c.z + ((i & 4) == 0 ? -e.z : e.z));
                Vector3 w = m.MultiplyPoint3x4(corner);
                if (i == 0)
                {
                    min = w;
                    max = w;
                }
                else
                {
                    min = new Vector3(Math.Min(min.x, w.x), Math.Min(min.y, w.y), Math.Min(min.z, w.z));
                    max = new Vector3(Math.Max(max.x, w.x), Math.Max(max.y, w.y), Math.Max(max.z, w.z));
                }
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        // The engine's own shaders and the properties they declare.
        private static readonly Dictionary<string, string[]> s_builtIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_MainTex", "_Color" } },
            { "Unlit/Color", new[] { "_Color" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Unlit/Transparent", new[] { "_MainTex" } },
            { "Sprites/Default", new[] { "_MainTex", "_Color" } },
            { "UI/Default", new[] { "_MainTex", "_Color" } },
            { "Particles/Standard Unlit", new[] { "_MainTex", "_Color" } },
            { "Legacy Shaders/Particles/Additive", new[] { "_MainTex", "_TintColor" } },
            { "Legacy Shaders/Particles/Alpha Blended", new[] { "_MainTex", "_TintColor" } },
            { "Mobile/Particles/Alpha Blended", new[] { "_MainTex" } }
        };

        internal readonly HashSet<string> m_properties;

        // Creating a shader makes it findable by name.
        internal Shader(string shaderName, params string[] properties)
        {
            name = shaderName;
            m_properties = new HashSet<string>(properties);
            s_shaders[shaderName] = this;
        }

        /// <summary>
        /// Fixed at 2000 for every shader found by name; in Unity the queue comes from the shader's
        /// tags, such as 3000 for Unlit/Transparent.
        /// </summary>
        public int renderQueue { get; internal set; } = 2000;

        public static Shader Find(string name)
        {
            if (name == null)
            {
                return null;
            }
            Shader shader;
            if (s_shaders.TryGetValue(name, out shader) && shader != null)
            {
                return shader;
            }
            string[] properties;
            // Only the listed built-in names and shaders created through the constructor are
            // found; Unity finds any shader included in the build.
            return s_builtIn.TryGetValue(name, out properties) ? new Shader(name, properties) : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private int m_renderQueue = -1;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_renderQueue = source.m_renderQueue;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_floats = new Dictionary<string, float>(source.m_floats);
        }

        public Shader shader { get; set; }

        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : (shader != null ? shader.renderQueue : 2000);
            set => m_renderQueue = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string name)
        {
            // Any name stored by a Set call counts even if the shader lacks it; Unity's
            // HasProperty asks only the shader.
            return m_colors.ContainsKey(name) || m_textures.ContainsKey(name) || m_floats.ContainsKey(name)
                || (shader != null && shader.m_properties.Contains(name));
        }

        public void SetColor(string name, Color value)
        {
            m_colors[name] = value;
        }

        public Color GetColor(string name)
        {
            Color c;
            // An unset colour reads as all zeros here; Unity returns the shader's default, which
            // for _Color in Standard is white.
            return m_colors.TryGetValue(name, out c) ? c : default(Color);
        }

        public void SetTexture(string name, Texture value)
        {
            m_textures[name] = value;
        }

        public Texture GetTexture(string name)
        {
            Texture t;
            return m_textures.TryGetValue(name, out t) ? t : null;
        }

        public void SetFloat(string name, float value)
        {
            m_floats[name] = value;
        }

        public float GetFloat(string name)
        {
            float f;
            return m_floats.TryGetValue(name, out f) ? f : 0f;
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private readonly int m_width;
        private readonly int m_height;
        private readonly Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width;
            m_height = height;
            format = textureFormat;
            m_pixels = new Color[width * height];
        }

        public override int width => m_width;

        public override int height => m_height;

        public TextureFormat format { get; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            {
                return;
            }
            m_pixels[y * m_width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are clamped whatever wrapMode says; Unity's GetPixel
            // repeats them when wrapMode is Repeat, the default.
            x = Math.Max(0, Math.Min(m_width - 1, x));
            y = Math.Max(0, Math.Min(m_height - 1, y));
            return m_pixels[y * m_width + x];
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, m_pixels, m_pixels.Length);
        }

        public Color[] GetPixels()
        {
            return (Color[])m_pixels.Clone();
        }

        // Nothing to upload: the pixels are already what GetPixel reads.
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point,
        Area
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class Projector : Behaviour
    {
        public Material material { get; set; }
    }

    public enum FogMode
    {
        Linear = 1,
        Exponential = 2,
        ExponentialSquared = 3
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.Exponential;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreRender;

        // The first enabled camera on an active object.
        public static Camera main
        {
            get
            {
                // Any enabled camera on an active object qualifies, the first in s_live order;
                // Unity's Camera.main only returns one tagged MainCamera.
                foreach (Object o in Object.s_live)
                {
                    Camera cam = o as Camera;
                    if (cam != null && cam.enabled && cam.gameObject.activeInHierarchy)
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        // Called once per rendered frame: onPreRender for every enabled camera on an active object.
        internal static void FirePreRender()
        {
            List<Camera> cams = new List<Camera>();
            foreach (Object o in Object.s_live)
            {
                Camera cam = o as Camera;
                if (cam != null && cam.enabled && cam.gameObject.activeInHierarchy)
                {
                    cams.Add(cam);
                }
            }
            foreach (Camera cam in cams)
            {
                onPreRender?.Invoke(cam);
            }
        }
    }

    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new Dictionary<string, Object>();

        internal AssetBundle(string bundleName)
        {
            name = bundleName;
        }

        // path like "assets/kit/floora.asset"; stored lower-case as the engine lists it.
        internal void AddAsset(string path, Object asset)
        {
            m_assets[path.ToLowerInvariant()] = asset;
        }

        public string[] GetAllAssetNames()
        {
            return new List<string>(m_assets.Keys).ToArray();
        }

        // Matches the full path, or the file name with or without extension, ignoring case.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null)
            {
                return null;
            }
            string key = name.ToLowerInvariant();
            foreach (KeyValuePair<string, Object> pair in m_assets)
            {
                string file = pair.Key.Substring(pair.Key.LastIndexOf('/') + 1);
                int dot = file.LastIndexOf('.');
                string stem = dot > 0 ? file.Substring(0, dot) : file;
                if ((pair.Key == key || file == key || stem == key) && pair.Value is T asset)
                {
                    return asset;
                }
            }
            return null;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in m_assets.Values)
                {
                    Object.DestroyImmediate(asset);
                }
            }
            m_assets.Clear();
            Object.DestroyImmediate(this);
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Settable, and Vulkan until changed; Unity's is read-only and names the device actually
        /// in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }
}
