// Stand-in for Unity's rendering objects, written from what src/ and the host call: Shader (a name),
// Material (a property bag of colours, floats, textures with scale/offset, and keywords), Mesh (readable
// arrays and bounds), MeshFilter, Renderer/MeshRenderer/SkinnedMeshRenderer (material slots), Light,
// Camera and Sprite. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only two of Unity's shadow casting modes are declared; TwoSided and ShadowsOnly are absent.
    /// </summary>
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's flags are declared, with Unity's values; None, BakedEmissive and
    /// AnyEmissive are absent.
    /// </summary>
    public enum MaterialGlobalIlluminationFlags { RealtimeEmissive = 1, EmissiveIsBlack = 4 }

    /// <summary>A shader known only by its name; Find gives the same object for the same name.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();

        private Shader() { }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a shader here, created on first request and made again if
            // the cached one was destroyed; Unity's Shader.Find returns null for a shader it does
            // not know.
            if (!s_shaders.TryGetValue(name, out Shader s) || !s) s_shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
        private Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();
        private HashSet<string> m_keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader) { this.shader = shader; }

        /// <summary>A copy of every property of source, its name and shader included.</summary>
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            globalIlluminationFlags = source.globalIlluminationFlags;
            CopyBags(source, this);
        }

        private static void CopyBags(Material from, Material to)
        {
            to.m_colors = new Dictionary<string, Color>(from.m_colors);
            to.m_floats = new Dictionary<string, float>(from.m_floats);
            to.m_textures = new Dictionary<string, Texture>(from.m_textures);
            to.m_scales = new Dictionary<string, Vector2>(from.m_scales);
            to.m_offsets = new Dictionary<string, Vector2>(from.m_offsets);
            to.m_keywords = new HashSet<string>(from.m_keywords);
        }

        protected internal override Object Copy()
        {
            var m = (Material)base.Copy();
            CopyBags(this, m);
            return m;
        }

        /// <summary>True for a property set on this material, and for the ones every shader here has.</summary>
        public bool HasProperty(string name) =>
            name == "_MainTex" || name == "_Color" || name == "_EmissionColor"
            || m_colors.ContainsKey(name) || m_floats.ContainsKey(name) || m_textures.ContainsKey(name);

        public void SetColor(string name, Color value) => m_colors[name] = value;
        /// <summary>Unset colours read as clear, except _Color, which is white.</summary>
        public Color GetColor(string name) =>
            m_colors.TryGetValue(name, out Color c) ? c : name == "_Color" ? Color.white : Color.clear;

        public void SetFloat(string name, float value) => m_floats[name] = value;

        public void SetTexture(string name, Texture value) => m_textures[name] = value;
        public Texture GetTexture(string name) => m_textures.TryGetValue(name, out Texture t) && t ? t : null;

        public void SetTextureScale(string name, Vector2 value) => m_scales[name] = value;
        public Vector2 GetTextureScale(string name) => m_scales.TryGetValue(name, out Vector2 v) ? v : Vector2.one;
        public void SetTextureOffset(string name, Vector2 value) => m_offsets[name] = value;
        public Vector2 GetTextureOffset(string name) => m_offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);

        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
    }

    /// <summary>Mesh data, always readable. The array properties hand out and take copies.</summary>
    public class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0], m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private Vector3[] m_tangents = new Vector3[0];   // w is always 1 here
        private int[] m_triangles = new int[0];

        /// <summary>
        /// Always true here; in Unity a mesh imported without read/write enabled reports false and
        /// its arrays cannot be read from script.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }

        /// <summary>Setting the vertices recalculates the bounds.</summary>
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = Dup(value); RecalculateBounds(); } }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = Dup(value); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = Dup(value); }
        /// <summary>
        /// Assigning triangles here leaves the bounds as they are and checks no index against the
        /// vertex count; Unity recalculates the bounds on this assignment and refuses indices out
        /// of range.
        /// </summary>
        public int[] triangles { get => (int[])m_triangles.Clone(); set => m_triangles = Dup(value); }

        private static T[] Dup<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        protected internal override Object Copy()
        {
            var m = (Mesh)base.Copy();
            m.m_vertices = Dup(m_vertices); m.m_normals = Dup(m_normals); m.m_uv = Dup(m_uv);
            m.m_tangents = Dup(m_tangents); m.m_triangles = Dup(m_triangles);
            return m;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (Vector3 v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds();
            b.SetMinMax(min, max);
            bounds = b;
        }

        /// <summary>Per-vertex tangents along the direction in which u grows, from the triangles, uvs and normals.</summary>
        public void RecalculateTangents()
        {
            int n = m_vertices.Length;
            var acc = new Vector3[n];
            if (m_uv.Length == n)
                for (int i = 0; i + 2 < m_triangles.Length; i += 3)
                {
                    int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                    Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                    Vector2 d1 = m_uv[b] - m_uv[a], d2 = m_uv[c] - m_uv[a];
                    float det = d1.x * d2.y - d2.x * d1.y;
                    if (MathF.Abs(det) < 1e-12f) continue;
                    Vector3 t = (e1 * d2.y - e2 * d1.y) / det;
                    acc[a] += t; acc[b] += t; acc[c] += t;
                }
            m_tangents = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 t = acc[i];
                if (i < m_normals.Length) t -= m_normals[i] * Vector3.Dot(m_normals[i], t);
                t = t.sqrMagnitude > 1e-12f ? t.normalized : Vector3.right;
                m_tangents[i] = t;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>Material slots and draw settings. Cloning a renderer copies its slot array.</summary>
    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        protected internal override void AfterClone() => m_materials = (Material[])m_materials.Clone();

        /// <summary>The first slot; setting it replaces the first slot (or makes one).</summary>
        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0) m_materials = new Material[1];
                m_materials[0] = value;
            }
        }

        /// <summary>A copy of the slots; assigning stores a copy of the given array.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = value == null ? new Material[0] : (Material[])value.Clone();
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class Light : Behaviour { }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
    }

    /// <summary>A rectangle of a texture.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        private Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            // The pivot and pixelsPerUnit arguments are ignored and the sprite keeps only texture
            // and rect; Unity's Sprite.Create uses them for the sprite's pivot and pixelsPerUnit.
            return new Sprite { texture = texture, rect = rect };
        }
    }
}
