// Stand-in for UnityEngine's rendering types (Mesh, Material, Shader, textures, renderers, LOD, particles, lights, audio): plain data, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum LODFadeMode { None = 0, CrossFade = 1, SpeedTree = 2 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector4[] m_tangents = new Vector4[0];
        Vector2[] m_uv = new Vector2[0];
        Vector2[] m_uv2 = new Vector2[0];
        Color[] m_colors = new Color[0];
        int[] m_triangles = new int[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        BoneWeight[] m_boneWeights = new BoneWeight[0];
        Bounds m_bounds;
        bool m_readable = true;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public bool isReadable => m_readable;
        public int vertexCount => m_vertices.Length;
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get => m_bounds; set => m_bounds = value; }

        // The arrays are copied in and out, as Unity's are.
        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set
            {
                value = value ?? new Vector3[0];
                if (m_triangles.Length > 0 && m_triangles.Max() >= value.Length)
                {
                    Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                    return;
                }
                m_vertices = (Vector3[])value.Clone();
            }
        }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = PerVertex(value, "normals"); }
        public Vector4[] tangents { get => (Vector4[])m_tangents.Clone(); set => m_tangents = PerVertex(value, "tangents"); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = PerVertex(value, "uv"); }
        public Vector2[] uv2 { get => (Vector2[])m_uv2.Clone(); set => m_uv2 = PerVertex(value, "uv2"); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = PerVertex(value, "colors"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])m_boneWeights.Clone(); set => m_boneWeights = PerVertex(value, "boneWeights"); }

        T[] PerVertex<T>(T[] value, string what)
        {
            value = value ?? new T[0];
            if (value.Length != 0 && value.Length != m_vertices.Length)
            {
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return (T[])Array.CreateInstance(typeof(T), 0);
            }
            return (T[])value.Clone();
        }

        // Setting the triangles recalculates the bounds, as in Unity.
        public int[] triangles
        {
            get => (int[])m_triangles.Clone();
            set
            {
                value = value ?? new int[0];
                if (value.Length % 3 != 0 || value.Any(i => i < 0 || i >= m_vertices.Length)
                    || (indexFormat == IndexFormat.UInt16 && value.Any(i => i > 65535)))
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
                m_triangles = (int[])value.Clone();
                RecalculateBounds();
            }
        }
        public int[] GetTriangles(int submesh) => triangles;
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public int[] GetIndices(int submesh) => triangles;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(m_vertices); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(m_normals); }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); else if (channel == 1) uv2 = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_tangents = new Vector4[0];
            m_uv = new Vector2[0]; m_uv2 = new Vector2[0]; m_colors = new Color[0];
            m_triangles = new int[0]; m_boneWeights = new BoneWeight[0];
            m_bounds = new Bounds();
        }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) m_readable = false; }
        public void Optimize() { }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
            Vector3 lo = m_vertices[0], hi = m_vertices[0];
            foreach (var v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            m_bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            for (int t = 0; t + 2 < m_triangles.Length; t += 3)
            {
                int a = m_triangles[t], b = m_triangles[t + 1], c = m_triangles[t + 2];
                var face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        // Tangents from the triangles' uv directions, made orthogonal to the normals.
        public void RecalculateTangents()
        {
            int count = m_vertices.Length;
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            if (m_uv.Length == count)
                for (int t = 0; t + 2 < m_triangles.Length; t += 3)
                {
                    int a = m_triangles[t], b = m_triangles[t + 1], c = m_triangles[t + 2];
                    Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                    Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (Mathf.Abs(det) < 1e-12f) continue;
                    float r = 1f / det;
                    var sdir = (e1 * d2.y - e2 * d1.y) * r;
                    var tdir = (e2 * d1.x - e1 * d2.x) * r;
                    tan[a] += sdir; tan[b] += sdir; tan[c] += sdir;
                    bit[a] += tdir; bit[b] += tdir; bit[c] += tdir;
                }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = m_normals.Length == count ? m_normals[i] : Vector3.up;
                Vector3 t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                if (t.sqrMagnitude < 0.5f) t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_tangents = result;
        }

        internal void CopyFrom(Mesh source, Vector3 scale)
        {
            Clear();
            indexFormat = source.indexFormat;
            m_vertices = source.m_vertices.Select(v => Vector3.Scale(v, scale)).ToArray();
            m_normals = (Vector3[])source.m_normals.Clone();
            m_tangents = (Vector4[])source.m_tangents.Clone();
            m_uv = (Vector2[])source.m_uv.Clone();
            m_uv2 = (Vector2[])source.m_uv2.Clone();
            m_colors = (Color[])source.m_colors.Clone();
            m_triangles = (int[])source.m_triangles.Clone();
            subMeshCount = source.subMeshCount;
            RecalculateBounds();
        }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.CopyFrom(this, Vector3.one);
            copy.m_bindposes = (Matrix4x4[])m_bindposes.Clone();
            copy.m_boneWeights = (BoneWeight[])m_boneWeights.Clone();
            copy.m_bounds = m_bounds;
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        internal readonly HashSet<string> m_properties;

        Shader(string name, IEnumerable<string> properties)
        {
            _name = name;
            m_properties = new HashSet<string>(properties);
        }

        static readonly string[] lit =
        {
            "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap",
            "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_OcclusionStrength", "_OcclusionMap",
        };

        // The shaders this world knows, each with the properties a material made from it has.
        static Shader()
        {
            Add("Standard", lit);
            Add("Custom/Piece", lit.Concat(new[] { "_MetallicTex", "_MetalColor", "_MetallicAlphaGloss", "_ValueNoise", "_ValueNoiseVertex", "_RippleDistance", "_RippleFreq" }));
            Add("Custom/Creature", lit.Concat(new[] { "_MetallicTex", "_MetalColor", "_MetallicAlphaGloss", "_StyleTex", "_Hue", "_Saturation", "_Value" }));
            Add("Custom/Vegetation", lit.Concat(new[] { "_SwaySpeed", "_SwayDistance" }));
            Add("Custom/Lit", lit);
            Add("Sprites/Default", new[] { "_MainTex", "_Color" });
            Add("Unlit/Texture", new[] { "_MainTex" });
            Add("Unlit/Color", new[] { "_Color" });
            Add("Unlit/Transparent", new[] { "_MainTex" });
            Add("Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" });
            Add("Particles/Standard Unlit", new[] { "_Color", "_MainTex", "_EmissionColor" });
            Add("Hidden/InternalErrorShader", new string[0]);
        }
        static void Add(string name, IEnumerable<string> properties) => known[name] = new Shader(name, properties);

        public static Shader Find(string name) => name != null && known.TryGetValue(name, out var s) ? s : null;
        public static int PropertyToID(string name) => name.GetHashCode();
        public bool isSupported => true;
        public int renderQueue => 2000;
    }

    public sealed class Material : Object
    {
        Shader m_shader;
        Dictionary<string, float> m_floats = new Dictionary<string, float>();
        Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        Dictionary<string, Vector4> m_vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { m_shader = shader; }
        public Material(Material source)
        {
            _name = source._name;
            CopyPropertiesFromMaterial(source);
            m_shader = source.m_shader;
            renderQueue = source.renderQueue;
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public int renderQueue { get; set; } = -1;
        public bool HasProperty(string name) => m_shader != null && m_shader.m_properties.Contains(name);
        public bool HasProperty(int nameID) => m_shader != null && m_shader.m_properties.Any(p => p.GetHashCode() == nameID);

        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInt(string name, int value) => m_floats[name] = value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) => m_colors.TryGetValue(name, out var v) ? v : new Color(0f, 0f, 0f, 0f);
        public void SetVector(string name, Vector4 value) => m_vectors[name] = value;
        public Vector4 GetVector(string name) => m_vectors.TryGetValue(name, out var v) ? v : Vector4.zero;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var v) ? v : null;
        public string[] GetTexturePropertyNames() => m_shader == null ? new string[0] : m_shader.m_properties.Where(p => p.EndsWith("Tex") || p.EndsWith("Map")).ToArray();

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
        public string[] shaderKeywords { get => m_keywords.ToArray(); set => m_keywords = new HashSet<string>(value ?? new string[0]); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            m_floats = new Dictionary<string, float>(mat.m_floats);
            m_colors = new Dictionary<string, Color>(mat.m_colors);
            m_vectors = new Dictionary<string, Vector4>(mat.m_vectors);
            m_textures = new Dictionary<string, Texture>(mat.m_textures);
            m_keywords = new HashSet<string>(mat.m_keywords);
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyPropertiesFromMaterial(this);
            return copy;
        }
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public virtual int width { get => m_width; set => m_width = value; }
        public virtual int height { get => m_height; set => m_height = value; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_pixels;
        bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            m_width = width;
            m_height = height;
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            m_pixels = new Color[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; private set; }
        public int mipmapCount { get; private set; }
        public bool isReadable => m_readable;

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color;
        }
        public Color GetPixel(int x, int y)
        {
            x = Mathf.Clamp(x, 0, m_width - 1);
            y = Mathf.Clamp(y, 0, m_height - 1);
            return m_pixels[y * m_width + x];
        }
        public void SetPixels(Color[] colors) { if (colors.Length == m_pixels.Length) m_pixels = (Color[])colors.Clone(); }
        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) m_readable = false; }
        public bool Reinitialize(int width, int height)
        {
            m_width = width; m_height = height;
            m_pixels = new Color[width * height];
            return true;
        }

        // Reads the size from a PNG (IHDR) or JPEG (SOF) header; the pixels are not decoded.
        internal bool Load(byte[] data, bool markNonReadable)
        {
            if (data == null || !ImageSize(data, out int w, out int h)) return false;
            Reinitialize(w, h);
            if (markNonReadable) m_readable = false;
            return true;
        }

        static bool ImageSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G'
                && d[12] == 'I' && d[13] == 'H' && d[14] == 'D' && d[15] == 'R')
            {
                w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
                h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
                return w > 0 && h > 0;
            }
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) return false;
                    byte marker = d[i + 1];
                    int len = (d[i + 2] << 8) | d[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        h = (d[i + 5] << 8) | d[i + 6];
                        w = (d[i + 7] << 8) | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + len;
                }
            }
            return false;
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.m_pixels = (Color[])m_pixels.Clone();
            return copy;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data, markNonReadable);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data, false);
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2f - pivot.x) / pixelsPerUnit, (rect.height / 2f - pivot.y) / pixelsPerUnit, 0f),
            new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        // pivot is given relative to the rect (0..1) and kept in pixels, as Unity's Sprite.pivot.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) return null;
            return new Sprite
            {
                _name = texture.name,
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
            };
        }
    }

    public class Renderer : Component
    {
        internal bool _enabled = true;
        internal Material[] m_materials = new Material[0];

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isVisible => false;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                else m_materials = (Material[])m_materials.Clone();
                m_materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }

        // The first use of material/materials gives this renderer its own copies, as Unity does.
        bool m_instanced;
        public Material material
        {
            get { Instance(); return sharedMaterial; }
            set { sharedMaterial = value; }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; }
        }
        void Instance()
        {
            if (m_instanced) return;
            m_instanced = true;
            m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
        }

        internal virtual Mesh DrawnMesh => null;

        // The world box of the drawn mesh's bounds, corners carried by this object's transform.
        public Bounds bounds
        {
            get
            {
                var mesh = DrawnMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return Physics.WorldBox(mesh.bounds, transform.localToWorldMatrix);
            }
        }
        public Bounds localBounds => DrawnMesh?.bounds ?? new Bounds();
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public bool updateWhenOffscreen;

        internal override Mesh DrawnMesh => sharedMesh;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        // Nothing is animated, so the pose is the rest pose: the shared mesh itself, in this renderer's space;
        // without useScale the renderer's scale is left in the vertices, as Unity's bake does.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null) { mesh.Clear(); return; }
            mesh.CopyFrom(sharedMesh, useScale ? Vector3.one : transform.lossyScale);
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_mesh;
        public Mesh sharedMesh { get => m_mesh; set => m_mesh = value; }
        bool m_instanced;
        // The first use of mesh gives this filter its own copy, as Unity does.
        public Mesh mesh
        {
            get
            {
                if (!m_instanced && m_mesh != null)
                {
                    m_mesh = (Mesh)Object.Instantiate(m_mesh);
                    m_mesh.name = m_mesh.name.Replace("(Clone)", " Instance");
                }
                m_instanced = true;
                return m_mesh;
            }
            set { m_mesh = value; m_instanced = true; }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];
        public bool enabled { get; set; } = true;
        public LODFadeMode fadeMode { get; set; }
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public int lodCount => m_lods.Length;
        public LOD[] GetLODs() => m_lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();
        public void SetLODs(LOD[] lods) => m_lods = (LOD[])lods.Clone();
        public void RecalculateBounds() { }
        public void ForceLOD(int index) { }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    // A plain container of emission settings; no particles are simulated.
    public sealed class ParticleSystem : Component
    {
        internal bool m_playOnAwake = true, m_loop = true, m_emitting = true;
        internal float m_duration = 5f, m_simulationSpeed = 1f;
        internal int m_maxParticles = 1000;
        internal bool? m_playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        public bool isPlaying => (m_playing ?? m_playOnAwake) && gameObject.activeInHierarchy;
        public bool isEmitting => isPlaying && m_emitting;
        public bool isStopped => !isPlaying;
        public int particleCount => 0;

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Systems(withChildren)) p.m_playing = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (var p in Systems(withChildren)) p.m_playing = false; }
        public void Pause() => Stop();
        public void Clear() { }
        public void Clear(bool withChildren) { }
        public void Emit(int count) { }
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public struct MainModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem system) { m_ParticleSystem = system; }
            public bool playOnAwake { get => m_ParticleSystem.m_playOnAwake; set => m_ParticleSystem.m_playOnAwake = value; }
            public bool loop { get => m_ParticleSystem.m_loop; set => m_ParticleSystem.m_loop = value; }
            public float duration { get => m_ParticleSystem.m_duration; set => m_ParticleSystem.m_duration = value; }
            public float simulationSpeed { get => m_ParticleSystem.m_simulationSpeed; set => m_ParticleSystem.m_simulationSpeed = value; }
            public int maxParticles { get => m_ParticleSystem.m_maxParticles; set => m_ParticleSystem.m_maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem system) { m_ParticleSystem = system; }
            public bool enabled { get => m_ParticleSystem.m_emitting; set => m_ParticleSystem.m_emitting = value; }
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        bool m_playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => m_playing && isActiveAndEnabled;
        public void Play() => m_playing = clip != null;
        public void Stop() => m_playing = false;
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }
}
