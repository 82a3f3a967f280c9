// Stand-in for the Unity engine: meshes, materials, renderers, LOD groups, lights and textures.
// They hold their data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    [Flags]
    public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector2[] m_uv = new Vector2[0];
        private List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        private bool m_readable = true;

        public bool isReadable => m_readable;
        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Length;

        public Vector3[] vertices
        {
            get => m_readable ? (Vector3[])m_vertices.Clone() : new Vector3[0];
            set => m_vertices = (Vector3[])value.Clone();
        }

        public Vector3[] normals
        {
            get => m_readable ? (Vector3[])m_normals.Clone() : new Vector3[0];
            set => m_normals = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => m_readable ? (Vector2[])m_uv.Clone() : new Vector2[0];
            set => m_uv = (Vector2[])value.Clone();
        }

        public int[] triangles
        {
            get => m_readable ? m_subMeshes.SelectMany(s => s).ToArray() : new int[0];
            // Setting triangles here leaves bounds unchanged, while Unity recalculates them by
            // default when triangles are assigned.
            set => m_subMeshes = new List<int[]> { (int[])value.Clone() };
        }

        public int subMeshCount
        {
            get => m_subMeshes.Count;
            set
            {
                while (m_subMeshes.Count < value) m_subMeshes.Add(new int[0]);
                if (m_subMeshes.Count > value) m_subMeshes.RemoveRange(value, m_subMeshes.Count - value);
            }
        }

        public int[] GetTriangles(int submesh) => m_readable ? (int[])m_subMeshes[submesh].Clone() : new int[0];

        /// <summary>
        /// Unlike Unity's SetTriangles, which recalculates bounds by default, this keeps the old
        /// bounds.
        /// </summary>
        public void SetTriangles(IEnumerable<int> triangles, int submesh)
        {
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            m_subMeshes[submesh] = triangles.ToArray();
        }

        public void SetVertices(IEnumerable<Vector3> values) => m_vertices = values.ToArray();
        public void SetNormals(IEnumerable<Vector3> values) => m_normals = values.ToArray();

        public void SetUVs(int channel, IEnumerable<Vector2> values)
        {
            // Only channel 0 is kept, so setting any other channel does nothing here; Unity stores
            // the other UV channels too.
            if (channel == 0) m_uv = values.ToArray();
        }

        // Frees the CPU copy in the engine; here it only makes the mesh unreadable.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (markNoLongerReadable) m_readable = false;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[m_vertices.Length];
            foreach (int[] tris in m_subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(m_vertices[tris[i + 1]] - m_vertices[tris[i]], m_vertices[tris[i + 2]] - m_vertices[tris[i]]);
                    for (int k = 0; k < 3; k++) sums[tris[i + k]] += n;
                }
            m_normals = sums.Select(n => n.normalized).ToArray();
        }

        // Tangents aren't kept: nothing here shades.
        public void RecalculateTangents()
        {
        }

        internal Mesh Copy() => new Mesh
        {
            name = name, m_vertices = m_vertices, m_normals = m_normals, m_uv = m_uv,
            m_subMeshes = m_subMeshes.ToList(), m_readable = m_readable, bounds = bounds,
        };
    }

    public sealed class Shader : Object
    {
        internal readonly HashSet<string> m_properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            m_properties = new HashSet<string>(properties);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            m_values = new Dictionary<string, object>(source.m_values);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Shader shader { get; set; }
        public bool HasProperty(string property) => shader != null && shader.m_properties.Contains(property);
        public void SetFloat(string property, float value) => m_values[property] = value;
        public float GetFloat(string property) => m_values.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public void SetColor(string property, Color value) => m_values[property] = value;
        public Color GetColor(string property) => m_values.TryGetValue(property, out object v) && v is Color c ? c : Color.white;
        public void SetTexture(string property, Texture value) => m_values[property] = value;
        public Texture GetTexture(string property) => m_values.TryGetValue(property, out object v) ? v as Texture : null;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public Material sharedMaterial { get => m_Materials.FirstOrDefault(); set => m_Materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])value.Clone(); }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    [Serializable]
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
        [SerializeField] private LOD[] m_LODs = new LOD[0];
        [SerializeField] private float m_Size = 1f;

        public float size => m_Size;
        public int lodCount => m_LODs.Length;

        /// <summary>
        /// fadeTransitionWidth is lost: GetLODs and SetLODs rebuild each LOD with the constructor,
        /// which sets it to 0, while Unity keeps the value that was set.
        /// </summary>
        public LOD[] GetLODs() => m_LODs
            .Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])(l.renderers ?? new Renderer[0]).Clone()))
            .ToArray();

        public void SetLODs(LOD[] lods) => m_LODs = lods
            .Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])(l.renderers ?? new Renderer[0]).Clone()))
            .ToArray();

        // The group's size: the largest side of its live renderers' meshes, in the group's frame.
        public void RecalculateBounds()
        {
            Bounds? all = null;
            foreach (Renderer r in m_LODs.SelectMany(l => l.renderers).Where(r => r != null))
            {
                MeshFilter filter = r.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                Matrix4x4 m = transform.worldToLocalMatrix * r.transform.localToWorldMatrix;
                Bounds b = filter.sharedMesh.bounds;
                foreach (Vector3 corner in new[] { b.min, b.max })
                {
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (all == null) all = new Bounds(p, Vector3.zero);
                    Bounds grown = all.Value;
                    grown.Encapsulate(p);
                    all = grown;
                }
            }
            Vector3 s = all?.size ?? Vector3.zero;
            m_Size = Mathf.Max(s.x, Mathf.Max(s.y, s.z));
        }
    }

    public sealed class Light : Behaviour
    {
        public float range = 10f;
        public float intensity = 1f;
    }

    public sealed class Sprite : Object
    {
        public Sprite(string name)
        {
            this.name = name;
        }
    }

    public abstract class Texture : Object
    {
        internal static readonly List<Texture> All = new List<Texture>();

        protected Texture(int width, int height, GraphicsFormat format)
        {
            this.width = width;
            this.height = height;
            graphicsFormat = format;
            All.Add(this);
        }

        public int width { get; }
        public int height { get; }
        public GraphicsFormat graphicsFormat { get; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        internal abstract Color[] Slice(int element);
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] m_pixels;

        /// <summary>
        /// flags is ignored and no mip chain is made, unlike Unity when MipChain is set.
        /// </summary>
        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags) : base(width, height, format)
        {
            m_pixels = new Color[width * height];
        }

        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        internal override Color[] Slice(int element) => m_pixels;
    }

    public sealed class Texture2DArray : Texture
    {
        private readonly Color[][] m_slices;

        public Texture2DArray(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags) : base(width, height, format)
        {
            m_slices = Enumerable.Range(0, depth).Select(_ => new Color[width * height]).ToArray();
        }

        public int depth => m_slices.Length;
        public void SetPixels(Color[] colors, int arrayElement) => colors.CopyTo(m_slices[arrayElement], 0);
        internal override Color[] Slice(int element) => m_slices[element];
    }

    public static class Graphics
    {
        // Copies one slice's texels; the two must match in size and format, as on the GPU.
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            // srcMip and dstMip are ignored here, while Unity copies the named mip level.
            if (src.width != dst.width || src.height != dst.height || src.graphicsFormat != dst.graphicsFormat)
                throw new ArgumentException("Graphics.CopyTexture: source and destination differ in size or format");
            src.Slice(srcElement).CopyTo(dst.Slice(dstElement), 0);
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always the same flags here; Unity reports what the running graphics device supports.
        /// </summary>
        public static CopyTextureSupport copyTextureSupport => CopyTextureSupport.Basic | CopyTextureSupport.DifferentTypes;
    }

    public static class Resources
    {
        /// <summary>
        /// Only textures are searched, from the list that every Texture constructor adds to; Unity
        /// returns every loaded object of the type.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Texture.All.OfType<T>().Where(t => t).ToArray();
    }
}
