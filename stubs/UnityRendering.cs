// Stand-in for the Unity engine's rendering types (UnityEngine, UnityEngine.Rendering): meshes,
// materials, shaders, textures and renderers only store what is set; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        /// <summary>
        /// Only channel 0 is kept in this stub; Unity also stores the other UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh argument is ignored here and the whole triangle list is replaced, unlike
        /// Unity, which sets the triangles of that submesh only.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles = inTriangles.ToArray(); }

        /// <summary>Each vertex normal is the area-weighted sum of its triangles' normals.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(vertices[triangles[i + 1]] - vertices[triangles[i]], vertices[triangles[i + 2]] - vertices[triangles[i]]);
                for (int k = 0; k < 3; k++) sum[triangles[i + k]] += n;
            }
            normals = sum.Select(n => n.normalized).ToArray();
        }

        /// <summary>Nothing here reads bounds, so there is nothing to recalculate.</summary>
        public void RecalculateBounds() { }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, string[]> builtIn = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness" } },
        };
        private string[] properties;

        public static Shader Find(string name)
        {
            return builtIn.TryGetValue(name, out string[] p) ? new Shader { name = name, properties = p } : null;
        }

        internal bool Has(string property) { return Array.IndexOf(properties, property) >= 0; }
    }

    public class Material : Object
    {
        public readonly Shader shader;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }
        public bool HasProperty(string property) { return shader != null && shader.Has(property); }
        public void SetColor(string property, Color value) { values[property] = value; }
        public void SetFloat(string property, float value) { values[property] = value; }
        public void SetTexture(string property, Texture2D value) { values[property] = value; }
    }

    public sealed class Texture2D : Object
    {
        public readonly int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        private Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) { pixels = (Color[])colors.Clone(); }
        /// <summary>
        /// Does nothing in this stub; Unity uploads the set pixels to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
