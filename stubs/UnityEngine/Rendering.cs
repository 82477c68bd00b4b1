// Stand-in for UnityEngine's rendering types (Mesh, Material, Shader, textures, renderers, LOD, particles, lights, audio): plain data, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum ShadowCastingMode { Off = 0, On = 1 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        int[] m_triangles = new int[0];
        Matrix4x4[] m_bindposes = new Matrix4x4[0];
        Bounds m_bounds;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        // Meshes here are all made in code and kept in memory, so all readable.
        public bool isReadable => true;
        public Bounds bounds => m_bounds;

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
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = PerVertex(value, "uv"); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])m_bindposes.Clone(); set => m_bindposes = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }

        T[] PerVertex<T>(T[] value, string what)
        {
            value = value ?? new T[0];
            if (value.Length != 0 && value.Length != m_vertices.Length)
            {
                Debug.LogError($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return new T[0];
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

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_uv = new Vector2[0];
            m_triangles = new int[0];
            m_bounds = new Bounds();
        }
        /// <summary>
        /// Does nothing here, while in Unity it marks the mesh for frequent updates; that only
        /// affects how the mesh is kept for drawing.
        /// </summary>
        public void MarkDynamic() { }
        // Tangents only matter for drawing, and nothing is drawn: none are kept.
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { m_bounds = new Bounds(); return; }
            Vector3 lo = m_vertices[0], hi = m_vertices[0];
            foreach (var v in m_vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            m_bounds = b;
        }

        internal void CopyFrom(Mesh source, Vector3 scale)
        {
            indexFormat = source.indexFormat;
            m_vertices = source.m_vertices.Select(v => Vector3.Scale(v, scale)).ToArray();
            m_normals = (Vector3[])source.m_normals.Clone();
            m_uv = (Vector2[])source.m_uv.Clone();
            m_triangles = (int[])source.m_triangles.Clone();
            RecalculateBounds();
        }

        internal override Object CloneAsset()
        {
            var copy = (Mesh)base.CloneAsset();
            copy.CopyFrom(this, Vector3.one);
            copy.m_bindposes = (Matrix4x4[])m_bindposes.Clone();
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

        /// <summary>
        /// Only the names added in the static constructor are found, so any other shader name gives
        /// null, even where Unity would find that shader in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && known.TryGetValue(name, out var s) ? s : null;
    }

    public sealed class Material : Object
    {
        readonly Shader m_shader;
        Dictionary<string, float> m_floats = new Dictionary<string, float>();
        Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader) { m_shader = shader; }
        public Material(Material source)
        {
            _name = source._name;
            m_shader = source.m_shader;
            CopyProperties(source);
        }

        public bool HasProperty(string name) => m_shader != null && m_shader.m_properties.Contains(name);
        public void SetFloat(string name, float value) => m_floats[name] = value;
        public void SetColor(string name, Color value) => m_colors[name] = value;
        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out var v) ? v : null;
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);

        void CopyProperties(Material mat)
        {
            m_floats = new Dictionary<string, float>(mat.m_floats);
            m_colors = new Dictionary<string, Color>(mat.m_colors);
            m_textures = new Dictionary<string, Texture>(mat.m_textures);
            m_keywords = new HashSet<string>(mat.m_keywords);
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.CopyProperties(this);
            return copy;
        }
    }

    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// Only the size is kept; the format, mip chain and linear flags are ignored, while Unity
        /// builds the texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Resize(width, height);

        void Resize(int w, int h)
        {
            m_width = w;
            m_height = h;
            m_pixels = new Color[Math.Max(0, w * h)];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < m_width && y < m_height) m_pixels[y * m_width + x] = color;
        }
        /// <summary>
        /// Does nothing, while Unity uploads the set pixels to the graphics card here.
        /// </summary>
        public void Apply() { }

        // Takes the size from a PNG (IHDR) or JPEG (SOF) header; the pixels are not decoded.
        internal bool Load(byte[] data)
        {
            if (data == null || !ImageSize(data, out int w, out int h)) return false;
            // A successful load replaces the pixel array with a fresh one of the new size, so
            // every pixel reads as the default Color, whereas Unity fills it with the decoded
            // image.
            Resize(w, h);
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
        /// <summary>
        /// markNonReadable is ignored, so the texture keeps its pixel array, unlike Unity, which
        /// drops the texture's readable copy when it is true.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false) => tex.Load(data);
    }

    public sealed class Sprite : Object
    {
        Sprite() { }

        /// <summary>
        /// The sprite holds only the texture's name; the texture, rect, pivot and pixels per unit
        /// that Unity's sprite keeps are dropped.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            texture == null ? null : new Sprite { _name = texture.name };
    }

    public class Renderer : Component
    {
        internal bool _enabled = true;
        Material[] m_materials = new Material[0];

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                m_materials = m_materials.Length == 0 ? new Material[1] : (Material[])m_materials.Clone();
                m_materials[0] = value;
            }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }
    }

    public sealed class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }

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
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] m_lods = new LOD[0];
        /// <summary>
        /// Nothing in this stub fills m_lods, so this always gives an empty array, while Unity
        /// returns the levels the group was set up with.
        /// </summary>
        public LOD[] GetLODs() => m_lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone())).ToArray();
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    // A plain holder of play and emission flags; no particles are simulated.
    public sealed class ParticleSystem : Component
    {
        bool m_playOnAwake = true, m_emitting = true, m_stopped;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);

        /// <summary>
        /// stopBehavior is ignored and nothing is cleared; each system reached only gets its
        /// stopped flag set.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) p.m_stopped = true;
        }

        public struct MainModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal MainModule(ParticleSystem system) { m_ParticleSystem = system; }
            public bool playOnAwake { get => m_ParticleSystem.m_playOnAwake; set => m_ParticleSystem.m_playOnAwake = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem m_ParticleSystem;
            internal EmissionModule(ParticleSystem system) { m_ParticleSystem = system; }
            public bool enabled { get => m_ParticleSystem.m_emitting; set => m_ParticleSystem.m_emitting = value; }
        }
    }

    public sealed class Light : Behaviour { }

    public sealed class AudioSource : Behaviour { }
}
