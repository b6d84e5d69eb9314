// Stand-in for Unity's rendering data types (UnityEngine: Mesh, Material, Shader, textures, Sprite,
// renderers, Light, Camera, RenderSettings ...; UnityEngine.Rendering: its enums and
// SphericalHarmonicsL2). A plain stand-in written for this project from the plug-in's calls:
// these are data holders and nothing draws. Mesh bounds and normals, texture pixels, camera
// projection and frustum tests are computed for real.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        BC7 = 25, RG16 = 62, R8 = 63
    }
    public enum LineAlignment { View = 0, Local = 1, TransformZ = 1 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    // ---------------------------------------------------------------- Mesh

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[][] m_UVs = new Vector2[8][];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        List<MeshTopology> m_Topology = new List<MeshTopology> { MeshTopology.Triangles };
        Bounds m_Bounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; }
        public int vertexCount { get { return m_Vertices.Length; } }
        public Bounds bounds { get { return m_Bounds; } set { m_Bounds = value; } }

        static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }
        static T[] Copy<T>(List<T> a) { return a == null ? new T[0] : a.ToArray(); }

        // Array properties return copies and take copies, as in Unity.
        public Vector3[] vertices { get { return Copy(m_Vertices); } set { m_Vertices = Copy(value); } }
        public Vector3[] normals { get { return Copy(m_Normals); } set { m_Normals = Copy(value); } }
        public Vector4[] tangents { get { return Copy(m_Tangents); } set { m_Tangents = Copy(value); } }
        public Vector2[] uv { get { return GetUV(0); } set { m_UVs[0] = Copy(value); } }
        public Vector2[] uv2 { get { return GetUV(1); } set { m_UVs[1] = Copy(value); } }
        public Color[] colors { get { return Copy(m_Colors); } set { m_Colors = Copy(value); } }
        public BoneWeight[] boneWeights { get { return Copy(m_BoneWeights); } set { m_BoneWeights = Copy(value); } }
        public Matrix4x4[] bindposes { get { return Copy(m_Bindposes); } set { m_Bindposes = Copy(value); } }

        /// <summary>All submeshes' indices, one after another; assigning makes a single submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { Copy(value) };
                m_Topology = new List<MeshTopology> { MeshTopology.Triangles };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                value = Math.Max(0, value);
                while (m_SubMeshes.Count > value) { m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1); m_Topology.RemoveAt(m_Topology.Count - 1); }
                while (m_SubMeshes.Count < value) { m_SubMeshes.Add(new int[0]); m_Topology.Add(MeshTopology.Triangles); }
            }
        }

        Vector2[] GetUV(int channel) { return Copy(m_UVs[channel]); }

        public void Clear() { Clear(true); }
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Tangents = new Vector4[0];
            m_UVs = new Vector2[8][]; m_Colors = new Color[0]; m_BoneWeights = new BoneWeight[0];
            m_SubMeshes = new List<int[]> { new int[0] };
            m_Topology = new List<MeshTopology> { MeshTopology.Triangles };
            m_Bounds = new Bounds();
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing in this stub, so tangents keep their old values; Unity computes tangents
        /// here from the normals and the first UV channel.
        /// </summary>
        public void RecalculateTangents() { }

        public void SetVertices(List<Vector3> inVertices) { m_Vertices = Copy(inVertices); }
        public void SetNormals(List<Vector3> inNormals) { m_Normals = Copy(inNormals); }
        public void SetUVs(int channel, List<Vector2> uvs) { m_UVs[channel] = Copy(uvs); }
        public int[] GetIndices(int submesh) { return Copy(m_SubMeshes[submesh]); }
        public MeshTopology GetTopology(int submesh) { return m_Topology[submesh]; }

        public void SetTriangles(int[] triangles, int submesh) { SetIndices(triangles, MeshTopology.Triangles, submesh, true, 0); }
        public void SetTriangles(List<int> triangles, int submesh) { SetIndices(Copy(triangles), MeshTopology.Triangles, submesh, true, 0); }
        /// <summary>
        /// This stub does not check indices against vertexCount, so out-of-range indices are stored
        /// as given, unlike Unity, which rejects them with an error. A nonzero baseVertex is added
        /// into the stored indices here, where Unity keeps it apart from them.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds, int baseVertex = 0)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Submesh index is out of bounds.");
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            int[] copy = Copy(indices);
            if (baseVertex != 0) for (int i = 0; i < copy.Length; i++) copy[i] += baseVertex;
            m_SubMeshes[submesh] = copy;
            m_Topology[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (Vector3 v in m_Vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            m_Bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Area-weighted face normals summed per vertex (split vertices stay split).</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < m_SubMeshes.Count; s++)
            {
                if (m_Topology[s] != MeshTopology.Triangles) continue;
                int[] t = m_SubMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int a = t[i], b = t[i + 1], c = t[i + 2];
                    if ((uint)a >= n.Length || (uint)b >= n.Length || (uint)c >= n.Length) continue;
                    Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += f; n[b] += f; n[c] += f;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) { CombineMeshes(combine, mergeSubMeshes, useMatrices, false); }
        /// <summary>
        /// Only positions, normals, the first UV channel and colours are merged, and every submesh
        /// comes out as triangles. Tangents, the second UV channel, bone weights and bindposes of
        /// the parts are dropped, and hasLightmapData is ignored, unlike Unity, which carries those
        /// attributes over.
        /// </summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            var v = new List<Vector3>(); var nr = new List<Vector3>(); var uv = new List<Vector2>(); var col = new List<Color>();
            var subs = new List<int[]>();
            bool anyN = false, anyUV = false, anyCol = false;
            foreach (CombineInstance ci in combine)
                if (ci.mesh != null)
                {
                    anyN |= ci.mesh.m_Normals.Length > 0;
                    anyUV |= ci.mesh.m_UVs[0] != null && ci.mesh.m_UVs[0].Length > 0;
                    anyCol |= ci.mesh.m_Colors.Length > 0;
                }
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int b = v.Count, n = m.m_Vertices.Length;
                for (int i = 0; i < n; i++)
                {
                    v.Add(useMatrices ? ci.transform.MultiplyPoint3x4(m.m_Vertices[i]) : m.m_Vertices[i]);
                    if (anyN)
                    {
                        Vector3 d = i < m.m_Normals.Length ? m.m_Normals[i] : Vector3.zero;
                        nr.Add(useMatrices ? ci.transform.MultiplyVector(d).normalized : d);
                    }
                    if (anyUV) uv.Add(m.m_UVs[0] != null && i < m.m_UVs[0].Length ? m.m_UVs[0][i] : Vector2.zero);
                    if (anyCol) col.Add(i < m.m_Colors.Length ? m.m_Colors[i] : Color.white);
                }
                int sm = Mathf.Clamp(ci.subMeshIndex, 0, m.m_SubMeshes.Count - 1);
                int[] src = m.m_SubMeshes[sm], idx = new int[src.Length];
                for (int i = 0; i < src.Length; i++) idx[i] = src[i] + b;
                subs.Add(idx);
            }
            Clear();
            m_Vertices = v.ToArray(); m_Normals = nr.ToArray(); m_Colors = col.ToArray();
            m_UVs[0] = uv.ToArray();
            if (mergeSubMeshes)
            {
                var all = new List<int>();
                foreach (int[] s in subs) all.AddRange(s);
                subs = new List<int[]> { all.ToArray() };
            }
            if (subs.Count == 0) subs.Add(new int[0]);
            m_SubMeshes = subs;
            m_Topology = subs.ConvertAll(s => MeshTopology.Triangles);
            RecalculateBounds();
        }

        internal override Object CopyForInstantiate()
        {
            var m = new Mesh
            {
                m_Vertices = Copy(m_Vertices), m_Normals = Copy(m_Normals), m_Tangents = Copy(m_Tangents),
                m_Colors = Copy(m_Colors), m_BoneWeights = Copy(m_BoneWeights), m_Bindposes = Copy(m_Bindposes),
                m_SubMeshes = m_SubMeshes.ConvertAll(s => Copy(s)), m_Topology = new List<MeshTopology>(m_Topology),
                m_Bounds = m_Bounds, indexFormat = indexFormat,
            };
            for (int i = 0; i < m_UVs.Length; i++) m.m_UVs[i] = m_UVs[i] == null ? null : Copy(m_UVs[i]);
            return m;
        }

        // ---- built-in primitives (GameObject.CreatePrimitive), shared per type as in Unity

        static readonly Dictionary<PrimitiveType, Mesh> s_Primitives = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>
        /// Built with this stub's own segment counts, so vertex counts and UV layout differ from
        /// Unity's built-in primitive meshes, though the sizes match (unit cube, sphere of radius
        /// 0.5, 10 by 10 plane).
        /// </summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (s_Primitives.TryGetValue(type, out Mesh m) && m) return m;
            var b = new PrimitiveBuilder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 up = Mathf.Abs(n.y) > 0.5f ? Vector3.forward : Vector3.up;
                        b.Quad(n * 0.5f, Vector3.Cross(n, up) * 0.5f, up * 0.5f, n);
                    }
                    break;
                case PrimitiveType.Sphere: b.Rings(0.5f, 0f, 0f, 16, 8); break;
                case PrimitiveType.Capsule: b.Rings(0.5f, 0.5f, -0.5f, 16, 8); break;
                case PrimitiveType.Cylinder: b.Cylinder(0.5f, 1f, 16); break;
                case PrimitiveType.Plane: b.Grid(10f, 10); break;
                default: b.Quad(Vector3.zero, Vector3.left * 0.5f, Vector3.up * 0.5f, Vector3.back); break;
            }
            m = b.Build(type.ToString());
            s_Primitives[type] = m;
            return m;
        }

        sealed class PrimitiveBuilder
        {
            readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            readonly List<Vector2> uv = new List<Vector2>();
            readonly List<int> t = new List<int>();

            int Vert(Vector3 p, Vector3 normal, Vector2 u) { v.Add(p); n.Add(normal); uv.Add(u); return v.Count - 1; }

            // Winds each triangle so that its face normal agrees with the vertices' normals.
            void Tri(int a, int b, int c)
            {
                Vector3 f = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                if (Vector3.Dot(f, n[a] + n[b] + n[c]) < 0f) { int k = b; b = c; c = k; }
                t.Add(a); t.Add(b); t.Add(c);
            }
            void QuadIdx(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

            public void Quad(Vector3 centre, Vector3 ha, Vector3 hb, Vector3 normal)
            {
                int a = Vert(centre - ha - hb, normal, new Vector2(0, 0)), b = Vert(centre + ha - hb, normal, new Vector2(1, 0));
                int c = Vert(centre + ha + hb, normal, new Vector2(1, 1)), d = Vert(centre - ha + hb, normal, new Vector2(0, 1));
                QuadIdx(a, b, c, d);
            }

            /// <summary>Latitude rings of a sphere; the upper half shifted by up, the lower by down (a capsule).</summary>
            public void Rings(float r, float up, float down, int seg, int lat)
            {
                var thetas = new List<float>();
                for (int i = 0; i <= lat; i++)
                {
                    float th = Mathf.PI * i / lat;
                    thetas.Add(th);
                    if (up != down && i == lat / 2) thetas.Add(th);   // the equator twice: the capsule's straight part
                }
                int row = seg + 1, first = v.Count;
                for (int i = 0; i < thetas.Count; i++)
                {
                    float th = thetas[i];
                    bool upper = up != down ? i <= lat / 2 : th <= Mathf.PI * 0.5f;
                    float y = Mathf.Cos(th), s = Mathf.Sin(th);
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg;
                        var nrm = new Vector3(s * Mathf.Cos(ph), y, s * Mathf.Sin(ph));
                        Vert(nrm * r + Vector3.up * (upper ? up : down), nrm, new Vector2((float)j / seg, 1f - (float)i / (thetas.Count - 1)));
                    }
                }
                for (int i = 0; i + 1 < thetas.Count; i++)
                    for (int j = 0; j < seg; j++)
                    {
                        int a = first + i * row + j, b = a + 1, c = a + row + 1, d = a + row;
                        if (i == 0) Tri(a, c, d);
                        else if (i == thetas.Count - 2) Tri(a, b, c);
                        else QuadIdx(a, b, c, d);
                    }
            }

            public void Cylinder(float r, float halfHeight, int seg)
            {
                int first = v.Count;
                for (int k = 0; k < 2; k++)
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg;
                        var nrm = new Vector3(Mathf.Cos(ph), 0f, Mathf.Sin(ph));
                        Vert(nrm * r + Vector3.up * (k == 0 ? -halfHeight : halfHeight), nrm, new Vector2((float)j / seg, k));
                    }
                for (int j = 0; j < seg; j++) QuadIdx(first + j, first + j + 1, first + seg + 2 + j, first + seg + 1 + j);
                foreach (float sign in new[] { 1f, -1f })
                {
                    Vector3 nrm = Vector3.up * sign;
                    int c = Vert(nrm * halfHeight, nrm, new Vector2(0.5f, 0.5f)), rim = v.Count;
                    for (int j = 0; j <= seg; j++)
                    {
                        float ph = 2f * Mathf.PI * j / seg;
                        Vert(new Vector3(Mathf.Cos(ph) * r, sign * halfHeight, Mathf.Sin(ph) * r), nrm,
                            new Vector2(0.5f + Mathf.Cos(ph) * 0.5f, 0.5f + Mathf.Sin(ph) * 0.5f));
                    }
                    for (int j = 0; j < seg; j++) Tri(c, rim + j, rim + j + 1);
                }
            }

            public void Grid(float size, int cells)
            {
                int first = v.Count, row = cells + 1;
                for (int i = 0; i <= cells; i++)
                    for (int j = 0; j <= cells; j++)
                        Vert(new Vector3((0.5f - (float)j / cells) * size, 0f, (0.5f - (float)i / cells) * size), Vector3.up,
                            new Vector2((float)j / cells, (float)i / cells));
                for (int i = 0; i < cells; i++)
                    for (int j = 0; j < cells; j++)
                    {
                        int a = first + i * row + j;
                        QuadIdx(a, a + 1, a + row + 1, a + row);
                    }
            }

            public Mesh Build(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
                var tan = new Vector4[v.Count];
                // Every vertex of a stub primitive gets the same fixed tangent, whereas Unity's
                // built-in primitives carry tangents that follow their surfaces.
                for (int i = 0; i < tan.Length; i++) tan[i] = new Vector4(1f, 0f, 0f, -1f);
                m.tangents = tan;
                return m;
            }
        }
    }

    // ---------------------------------------------------------------- Shader, Material

    public sealed class Shader : Object
    {
        internal struct Property
        {
            public string name; public ShaderPropertyType type; public Vector4 value;
            public Property(string n, ShaderPropertyType t, float x, float y = 0f, float z = 0f, float w = 0f)
            {
                name = n; type = t; value = new Vector4(x, y, z, w);
            }
        }

        static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        static readonly List<string> s_Names = new List<string>();

        internal readonly List<Property> properties = new List<Property>();
        int m_RenderQueue = 2000;

        Shader() { }
        public int renderQueue { get { return m_RenderQueue; } }

        /// <summary>Any name gives a shader (cached per name); common ones know their properties.</summary>
        public static Shader Find(string name)
        {
            // Any non-empty name gives a shader here, unlike Unity, where a name with no matching
            // shader gives null.
            if (string.IsNullOrEmpty(name)) return null;
            if (s_Shaders.TryGetValue(name, out Shader s) && s) return s;
            s = new Shader { name = name };
            s.Describe(name);
            return s_Shaders[name] = s;
        }

        /// <summary>
        /// This stub hands out ids 1, 2, 3 in order of first use, so an id depends on call order;
        /// Unity's ids are arbitrary numbers.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (name == null) name = "";
            if (s_Ids.TryGetValue(name, out int id)) return id;
            s_Names.Add(name);
            return s_Ids[name] = s_Names.Count;
        }
        internal static string IDToName(int id) { return id >= 1 && id <= s_Names.Count ? s_Names[id - 1] : ""; }

        public int GetPropertyCount() { return properties.Count; }
        public string GetPropertyName(int index) { return properties[index].name; }
        public ShaderPropertyType GetPropertyType(int index) { return properties[index].type; }
        public int FindPropertyIndex(string name) { return properties.FindIndex(p => p.name == name); }
        internal bool Has(string name) { return FindPropertyIndex(name) >= 0; }

        void Add(string n, ShaderPropertyType t, float x = 0f, float y = 0f, float z = 0f, float w = 0f)
        {
            properties.Add(new Property(n, t, x, y, z, w));
        }

        const ShaderPropertyType C = ShaderPropertyType.Color, F = ShaderPropertyType.Float, R = ShaderPropertyType.Range,
            T = ShaderPropertyType.Texture, V = ShaderPropertyType.Vector;

        /// <summary>
        /// The render queue and property list are guessed from the name alone. Unity reads them
        /// from the shader source.
        /// </summary>
        void Describe(string name)
        {
            string low = name.ToLowerInvariant();
            if (name == "Hopoo Games/Deferred/Standard" || low.Contains("deferred"))
            {
                Add("_Color", C, 1, 1, 1, 1); Add("_MainTex", T); Add("_NormalStrength", R, 1); Add("_NormalTex", T);
                Add("_EmColor", C, 0, 0, 0, 1); Add("_EmTex", T); Add("_EmPower", R, 1);
                Add("_Smoothness", R, 0); Add("_SpecularStrength", R, 0); Add("_SpecularExponent", R, 1);
                Add("_RampInfo", F, 0); Add("_Cull", F, 2); Add("_DitherOn", F, 0); Add("_Fade", R, 1);
                Add("_FEON", F, 0); Add("_FresnelRamp", T); Add("_FresnelPower", R, 1); Add("_FresnelMask", T); Add("_FresnelBoost", R, 1);
                Add("_SliceHeight", R, 5); Add("_SliceBandHeight", R, 1);
            }
            else if (low.Contains("cloud remap") || low.Contains("particle") || low.Contains("/fx/"))
            {
                m_RenderQueue = 3000;
                Add("_TintColor", C, 1, 1, 1, 1); Add("_MainTex", T); Add("_RemapTex", T); Add("_InvFade", R, 1);
                Add("_Boost", R, 1); Add("_AlphaBoost", R, 1); Add("_AlphaBias", R, 0);
                Add("_Cloud1Tex", T); Add("_Cloud2Tex", T); Add("_CutoffScroll", V);
                Add("_SrcBlend", F, 1); Add("_DstBlend", F, 1); Add("_ZWrite", F, 0); Add("_ZTest", F, 4); Add("_Cull", F, 0);
                Add("_VertexColorOn", F, 0); Add("_VertexAlphaOn", F, 0);
                if (low.Contains("distortion")) { Add("_BumpMap", T); Add("_Magnitude", R, 0.1f); }
            }
            else if (low.Contains("distortion"))
            {
                m_RenderQueue = 3000;
                Add("_TintColor", C, 1, 1, 1, 1); Add("_BumpMap", T); Add("_MaskTex", T); Add("_Magnitude", R, 0.1f); Add("_InvFade", R, 1);
            }
            else
            {
                // "Standard" and any other shader: Unity's standard surface properties.
                Add("_Color", C, 1, 1, 1, 1); Add("_MainTex", T); Add("_Cutoff", R, 0.5f); Add("_Glossiness", R, 0.5f);
                Add("_GlossMapScale", R, 1); Add("_Metallic", R, 0); Add("_MetallicGlossMap", T); Add("_BumpScale", F, 1);
                Add("_BumpMap", T); Add("_EmissionColor", C, 0, 0, 0, 1); Add("_EmissionMap", T);
                Add("_Mode", F, 0); Add("_SrcBlend", F, 1); Add("_DstBlend", F, 0); Add("_ZWrite", F, 1);
            }
        }
    }

    public class Material : Object
    {
        Shader m_Shader;
        int m_RenderQueue = -1;
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        readonly Dictionary<int, Vector4> m_TextureST = new Dictionary<int, Vector4>();
        readonly Dictionary<int, float[]> m_FloatArrays = new Dictionary<int, float[]>();
        readonly Dictionary<int, Vector4[]> m_VectorArrays = new Dictionary<int, Vector4[]>();
        readonly Dictionary<int, Matrix4x4> m_Matrices = new Dictionary<int, Matrix4x4>();
        readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();
        readonly List<string> m_Keywords = new List<string>();

        public Material(Shader shader) { m_Shader = shader; }
        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            m_Shader = source.m_Shader;
            name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        internal override Object CopyForInstantiate() { return new Material(this); }

        public Shader shader { get { return m_Shader; } set { m_Shader = value; } }
        public int renderQueue
        {
            get { return m_RenderQueue >= 0 ? m_RenderQueue : m_Shader != null ? m_Shader.renderQueue : 2000; }
            set { m_RenderQueue = value; }
        }
        public bool enableInstancing { get; set; }
        public bool doubleSidedGI { get; set; }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale { get { return GetTextureScale("_MainTex"); } set { SetTextureScale("_MainTex", value); } }
        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }

        /// <summary>True for a property that was set on this material or that its shader declares.</summary>
        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        /// <summary>
        /// Also true for any property merely set on this material, unlike Unity, which answers only
        /// from the shader's declared properties.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            if (m_Floats.ContainsKey(nameID) || m_Vectors.ContainsKey(nameID) || m_Textures.ContainsKey(nameID)
                || m_FloatArrays.ContainsKey(nameID) || m_VectorArrays.ContainsKey(nameID) || m_Matrices.ContainsKey(nameID)) return true;
            return m_Shader != null && m_Shader.Has(Shader.IDToName(nameID));
        }

        Vector4 Default(int id)
        {
            if (m_Shader == null) return Vector4.zero;
            int i = m_Shader.FindPropertyIndex(Shader.IDToName(id));
            return i >= 0 ? m_Shader.properties[i].value : Vector4.zero;
        }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { m_Floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { return m_Floats.TryGetValue(nameID, out float f) ? f : Default(nameID).x; }
        public void SetInt(string name, int value) { SetFloat(name, value); }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { m_Vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a); }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { Vector4 v = GetVector(nameID); return new Color(v.x, v.y, v.z, v.w); }
        public Vector4 GetVector(int nameID) { return m_Vectors.TryGetValue(nameID, out Vector4 v) ? v : Default(nameID); }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { m_Textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { return m_Textures.TryGetValue(nameID, out Texture t) ? t : null; }
        Vector4 ST(int id) { return m_TextureST.TryGetValue(id, out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f); }
        public void SetTextureScale(string name, Vector2 value) { int id = Shader.PropertyToID(name); Vector4 s = ST(id); m_TextureST[id] = new Vector4(value.x, value.y, s.z, s.w); }
        public void SetTextureOffset(string name, Vector2 value) { int id = Shader.PropertyToID(name); Vector4 s = ST(id); m_TextureST[id] = new Vector4(s.x, s.y, value.x, value.y); }
        public Vector2 GetTextureScale(string name) { Vector4 s = ST(Shader.PropertyToID(name)); return new Vector2(s.x, s.y); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat == null) return;
            foreach (var p in mat.m_Floats) m_Floats[p.Key] = p.Value;
            foreach (var p in mat.m_Vectors) m_Vectors[p.Key] = p.Value;
            foreach (var p in mat.m_Textures) m_Textures[p.Key] = p.Value;
            foreach (var p in mat.m_TextureST) m_TextureST[p.Key] = p.Value;
            foreach (var p in mat.m_FloatArrays) m_FloatArrays[p.Key] = (float[])p.Value.Clone();
            foreach (var p in mat.m_VectorArrays) m_VectorArrays[p.Key] = (Vector4[])p.Value.Clone();
            foreach (var p in mat.m_Matrices) m_Matrices[p.Key] = p.Value;
            foreach (var p in mat.m_Tags) m_Tags[p.Key] = p.Value;
            m_Keywords.Clear(); m_Keywords.AddRange(mat.m_Keywords);
            m_RenderQueue = mat.m_RenderQueue;
            enableInstancing = mat.enableInstancing;
            doubleSidedGI = mat.doubleSidedGI;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        public void Clear() { m_Floats.Clear(); m_Vectors.Clear(); m_Textures.Clear(); }
        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { m_Vectors[nameID] = new Vector4(value.r, value.g, value.b, value.a); }

        internal void CopyTo(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var p in m_Floats) dest.m_Floats[p.Key] = p.Value;
            foreach (var p in m_Vectors) dest.m_Vectors[p.Key] = p.Value;
            foreach (var p in m_Textures) dest.m_Textures[p.Key] = p.Value;
        }
    }

    // ---------------------------------------------------------------- textures, sprites

    public class Texture : Object
    {
        internal int m_Width, m_Height;
        public virtual int width { get { return m_Width; } set { m_Width = value; } }
        public virtual int height { get { return m_Height; } set { m_Height = value; } }
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = wrapModeW = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount { get { return 1; } }
    }

    /// <summary>Pixels kept per mip level (level 0 real; lower levels box-filtered on demand).</summary>
    public sealed class Texture2D : Texture
    {
        TextureFormat m_Format;
        bool m_MipChain, m_Linear;
        Color[][] m_Levels;
        bool[] m_Authored;
        byte[] m_Encoded;   // image bytes from LoadImage, decoded when pixels are first read

        Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            m_Format = textureFormat; m_MipChain = mipChain; m_Linear = linear;
            Reset(width, height);
        }

        void Reset(int w, int h)
        {
            m_Width = w; m_Height = h;
            m_Levels = new Color[mipmapCount][];
            m_Authored = new bool[mipmapCount];
            m_Encoded = null;
        }

        public TextureFormat format { get { return m_Format; } }
        public override int mipmapCount
        {
            get
            {
                if (!m_MipChain) return 1;
                int n = 1, s = Math.Max(m_Width, m_Height);
                while (s > 1) { s >>= 1; n++; }
                return n;
            }
        }

        static Texture2D s_White;
        static Texture2D Solid(ref Texture2D slot, Color c, string n)
        {
            if (slot) return slot;
            slot = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
            var px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = c;
            slot.SetPixels(px); slot.Apply();
            return slot;
        }
        public static Texture2D whiteTexture { get { return Solid(ref s_White, Color.white, "UnityWhite"); } }

        int W(int level) { return Math.Max(1, m_Width >> level); }
        int H(int level) { return Math.Max(1, m_Height >> level); }

        Color[] Level(int level)
        {
            if (level < 0 || level >= m_Levels.Length) throw new ArgumentException("Invalid mip level " + level);
            if (m_Levels[level] != null) return m_Levels[level];
            if (level == 0)
            {
                m_Levels[0] = new Color[m_Width * m_Height];
                if (m_Encoded != null)
                {
                    byte[] data = m_Encoded;
                    m_Encoded = null;
                    if (ImageDecoder.Decode(data, out int w, out int h, out Color[] px) && w == m_Width && h == m_Height) m_Levels[0] = px;
                    else for (int i = 0; i < m_Levels[0].Length; i++) m_Levels[0][i] = Color.white;
                }
                return m_Levels[0];
            }
            // Box filter from the level above.
            Color[] up = Level(level - 1);
            int uw = W(level - 1), uh = H(level - 1), w2 = W(level), h2 = H(level);
            var res = new Color[w2 * h2];
            for (int y = 0; y < h2; y++)
                for (int x = 0; x < w2; x++)
                {
                    int x0 = Math.Min(uw - 1, x * 2), x1 = Math.Min(uw - 1, x * 2 + 1), y0 = Math.Min(uh - 1, y * 2), y1 = Math.Min(uh - 1, y * 2 + 1);
                    Color c = up[y0 * uw + x0] + up[y0 * uw + x1] + up[y1 * uw + x0] + up[y1 * uw + x1];
                    res[y * w2 + x] = c * 0.25f;
                }
            return m_Levels[level] = res;
        }

        void Written(int level)
        {
            if (level > 0) m_Authored[level] = true;
            else for (int i = 1; i < m_Levels.Length; i++) if (!m_Authored[i]) m_Levels[i] = null;
        }

        public void SetPixels(Color[] colors) { SetPixels(colors, 0); }
        public void SetPixels(Color[] colors, int miplevel) { SetPixels(0, 0, W(miplevel), H(miplevel), colors, miplevel); }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height");
            int w = W(miplevel);
            Color[] px = Level(miplevel);
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                {
                    int tx = x + i, ty = y + j;
                    if (tx >= 0 && ty >= 0 && tx < w && ty < H(miplevel)) px[ty * w + tx] = colors[j * blockWidth + i];
                }
            Written(miplevel);
        }
        public void SetPixels32(Color32[] colors) { SetPixels32(colors, 0); }
        public void SetPixels32(Color32[] colors, int miplevel)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            var c = new Color[colors.Length];
            for (int i = 0; i < c.Length; i++) c[i] = colors[i];
            SetPixels(c, miplevel);
        }
        public Color[] GetPixels() { return GetPixels(0); }
        public Color[] GetPixels(int miplevel) { return (Color[])Level(miplevel).Clone(); }
        public Color32[] GetPixels32() { return GetPixels32(0); }
        public Color32[] GetPixels32(int miplevel)
        {
            Color[] px = Level(miplevel);
            var res = new Color32[px.Length];
            for (int i = 0; i < px.Length; i++) res[i] = px[i];
            return res;
        }

        /// <summary>updateMipmaps regenerates the lower levels from level 0 (dropping authored ones).</summary>
        public void Apply() { Apply(true, false); }
        public void Apply(bool updateMipmaps) { Apply(updateMipmaps, false); }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // makeNoLongerReadable is ignored, so pixels stay readable. In Unity it frees the CPU
            // copy, after which GetPixels throws.
            if (!updateMipmaps) return;
            for (int i = 1; i < m_Levels.Length; i++) { m_Levels[i] = null; m_Authored[i] = false; }
        }

        /// <summary>Takes an encoded image's size now and its pixels when first read.</summary>
        internal bool Load(byte[] data)
        {
            if (!ImageDecoder.ReadSize(data, out int w, out int h, out bool alpha))
            {
                // On an unreadable image the texture becomes 8 by 8 with no decoded pixels, where
                // Unity shows its small red question-mark image.
                Reset(8, 8);
                return false;
            }
            if (m_Format != TextureFormat.RGBA32 && m_Format != TextureFormat.ARGB32) m_Format = alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24;
            Reset(w, h);
            m_Encoded = data;
            return true;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) { return LoadImage(tex, data, false); }
        /// <summary>
        /// markNonReadable is ignored here, so the pixels can still be read, unlike Unity.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            return tex.Load(data);
        }
    }

    /// <summary>PNG decoding (8-bit, non-interlaced) and JPEG size reading, for LoadImage.</summary>
    internal static class ImageDecoder
    {
        static int BE(byte[] d, int o) { return d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]; }
        static bool IsPng(byte[] d) { return d.Length > 24 && d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47; }

        public static bool ReadSize(byte[] d, out int w, out int h, out bool alpha)
        {
            w = h = 0; alpha = true;
            if (IsPng(d)) { w = BE(d, 16); h = BE(d, 20); alpha = d[25] == 4 || d[25] == 6 || d[25] == 3; return w > 0 && h > 0; }
            if (d.Length > 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                alpha = false;
                for (int i = 2; i + 9 < d.Length;)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte m = d[i + 1];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        h = d[i + 5] << 8 | d[i + 6]; w = d[i + 7] << 8 | d[i + 8];
                        return w > 0 && h > 0;
                    }
                    if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                    i += 2 + (d[i + 2] << 8 | d[i + 3]);
                }
            }
            return false;
        }

        /// <summary>Pixels bottom row first, as Unity stores them.</summary>
        public static bool Decode(byte[] d, out int w, out int h, out Color[] px)
        {
            w = h = 0; px = null;
            if (!IsPng(d)) return false;
            try
            {
                int depth = 8, ct = 6, interlace = 0;
                byte[] pal = null, trns = null;
                var idat = new MemoryStream();
                for (int o = 8; o + 8 <= d.Length;)
                {
                    int len = BE(d, o);
                    string type = System.Text.Encoding.ASCII.GetString(d, o + 4, 4);
                    int at = o + 8;
                    if (type == "IHDR") { w = BE(d, at); h = BE(d, at + 4); depth = d[at + 8]; ct = d[at + 9]; interlace = d[at + 12]; }
                    else if (type == "PLTE") { pal = new byte[len]; Array.Copy(d, at, pal, 0, len); }
                    else if (type == "tRNS") { trns = new byte[len]; Array.Copy(d, at, trns, 0, len); }
                    else if (type == "IDAT") idat.Write(d, at, len);
                    else if (type == "IEND") break;
                    o = at + len + 4;
                }
                if (depth != 8 || interlace != 0) return false;
                int ch = ct == 0 ? 1 : ct == 2 ? 3 : ct == 3 ? 1 : ct == 4 ? 2 : 4, stride = w * ch;
                var raw = new byte[(stride + 1) * h];
                idat.Position = 2;   // zlib header
                using (var z = new DeflateStream(idat, CompressionMode.Decompress))
                {
                    int got = 0, n;
                    while (got < raw.Length && (n = z.Read(raw, got, raw.Length - got)) > 0) got += n;
                }
                var cur = new byte[stride]; var prev = new byte[stride];
                px = new Color[w * h];
                for (int row = 0; row < h; row++)
                {
                    int f = raw[row * (stride + 1)];
                    Array.Copy(raw, row * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0;
                        int p = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? Paeth(a, b, c) : 0;
                        cur[i] = (byte)(cur[i] + p);
                    }
                    int y = h - 1 - row;
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * ch;
                        byte r, g, bl, al = 255;
                        switch (ct)
                        {
                            case 0: r = g = bl = cur[i]; break;
                            case 2: r = cur[i]; g = cur[i + 1]; bl = cur[i + 2]; break;
                            case 3:
                                int k = cur[i];
                                r = pal[k * 3]; g = pal[k * 3 + 1]; bl = pal[k * 3 + 2];
                                if (trns != null && k < trns.Length) al = trns[k];
                                break;
                            case 4: r = g = bl = cur[i]; al = cur[i + 1]; break;
                            default: r = cur[i]; g = cur[i + 1]; bl = cur[i + 2]; al = cur[i + 3]; break;
                        }
                        px[y * w + x] = new Color32(r, g, bl, al);
                    }
                    var t = prev; prev = cur; cur = t;
                }
                return true;
            }
            catch (Exception) { px = null; return false; }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }

    public sealed class Sprite : Object
    {
        Texture2D m_Texture;
        Rect m_Rect;
        Vector2 m_Pivot;
        float m_PixelsPerUnit;
        Vector4 m_Border;

        Sprite() { }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero); }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite
            {
                m_Texture = texture, m_Rect = rect, m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit, m_Border = border, name = texture.name,
            };
        }

        public Texture2D texture { get { return m_Texture; } }
    }

    // ---------------------------------------------------------------- renderers

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        readonly HashSet<Material> m_Instances = new HashSet<Material>();   // materials this renderer made or was given as its own
        MaterialPropertyBlock m_Block;
        internal Bounds m_LocalBounds;
        internal bool m_HasLocalBounds;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }
        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        /// <summary>This renderer's own copy of its first material, made on first use as in Unity.</summary>
        public Material material
        {
            get { return m_Materials.Length > 0 ? Own(0) : null; }
            set { sharedMaterial = value; if (value != null) m_Instances.Add(value); }
        }
        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) Own(i);
                return (Material[])m_Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                foreach (Material m in m_Materials) if (m != null) m_Instances.Add(m);
            }
        }
        Material Own(int i)
        {
            Material m = m_Materials[i];
            if (m == null || m_Instances.Contains(m)) return m;
            var copy = new Material(m) { name = m.name + " (Instance)" };
            m_Instances.Add(copy);
            return m_Materials[i] = copy;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            if (m_Block == null) m_Block = new MaterialPropertyBlock();
            properties.CopyTo(m_Block);
        }

        /// <summary>Bounds in the space of the given transform (null: world space); false if there are none.</summary>
        internal virtual bool LocalBounds(out Bounds b, out Transform space)
        {
            space = transform; b = m_LocalBounds;
            return m_HasLocalBounds;
        }

        public Bounds localBounds
        {
            get { return LocalBounds(out Bounds b, out Transform s) ? b : new Bounds(); }
            set { m_LocalBounds = value; m_HasLocalBounds = true; }
        }

        /// <summary>World-space box around the local bounds' eight corners.</summary>
        public Bounds bounds
        {
            get
            {
                if (!LocalBounds(out Bounds lb, out Transform space)) return new Bounds(transform.position, Vector3.zero);
                return space == null ? lb : TransformBounds(lb, space.localToWorldMatrix);
            }
        }

        internal static Bounds TransformBounds(Bounds lb, Matrix4x4 m)
        {
            Vector3 c = lb.center, e = lb.extents;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            for (int i = 0; i < 8; i++)
            {
                var p = m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z));
                if (i == 0) min = max = p; else { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshRenderer : Renderer
    {

        internal override bool LocalBounds(out Bounds b, out Transform space)
        {
            if (base.LocalBounds(out b, out space)) return true;
            var mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return false;
            b = mf.sharedMesh.bounds;
            return true;
        }
    }

    public sealed class MeshFilter : Component
    {
        Mesh m_Mesh;
        [NonSerialized] bool m_Owned;   // a clone shares the mesh and copies it again on its own first .mesh
        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; m_Owned = false; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        /// <summary>Local bounds are in the root bone's space when there is one.</summary>
        internal override bool LocalBounds(out Bounds b, out Transform space)
        {
            space = rootBone != null ? rootBone : transform;
            if (m_HasLocalBounds) { b = m_LocalBounds; return true; }
            b = sharedMesh != null ? sharedMesh.bounds : new Bounds();
            return sharedMesh != null;
        }

        /// <summary>Plain: the shared mesh as it is (no skinning applied).</summary>
        public void BakeMesh(Mesh mesh) { BakeMesh(mesh, false); }
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            mesh.Clear();
            if (sharedMesh == null) return;
            Mesh s = sharedMesh;
            mesh.vertices = s.vertices; mesh.normals = s.normals; mesh.tangents = s.tangents; mesh.uv = s.uv; mesh.uv2 = s.uv2; mesh.colors = s.colors;
            mesh.subMeshCount = s.subMeshCount;
            for (int i = 0; i < s.subMeshCount; i++) mesh.SetIndices(s.GetIndices(i), s.GetTopology(i), i, false);
            mesh.bounds = s.bounds;
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];
        AnimationCurve m_WidthCurve;
        float m_StartWidth = 1f, m_EndWidth = 1f;

        public LineRenderer() { shadowCastingMode = ShadowCastingMode.Off; }

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }
        public void SetPosition(int index, Vector3 position) { if (index >= 0 && index < m_Positions.Length) m_Positions[index] = position; }
        public Vector3 GetPosition(int index) { return index >= 0 && index < m_Positions.Length ? m_Positions[index] : Vector3.zero; }

        public float startWidth { get { return m_StartWidth; } set { m_StartWidth = value; m_WidthCurve = null; } }
        public float endWidth { get { return m_EndWidth; } set { m_EndWidth = value; m_WidthCurve = null; } }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve
        {
            get { return m_WidthCurve ?? new AnimationCurve(new Keyframe(0f, m_StartWidth), new Keyframe(1f, m_EndWidth)); }
            set { m_WidthCurve = value; }
        }
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }

        internal override bool LocalBounds(out Bounds b, out Transform space)
        {
            space = useWorldSpace ? null : transform;
            b = new Bounds();
            if (m_Positions.Length == 0) return false;
            Vector3 min = m_Positions[0], max = m_Positions[0];
            foreach (Vector3 p in m_Positions) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            b = new Bounds((min + max) * 0.5f, max - min);
            return true;
        }
    }

    /// <summary>
    /// This stub has no members of its own, so none of Unity's trail settings (time, widths, vertex
    /// distance, emitting) exist on it.
    /// </summary>
    public sealed class TrailRenderer : Renderer
    {
    }

    // ---------------------------------------------------------------- lights, cameras, scene settings

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public static class Screen
    {
        /// <summary>
        /// Plain writable fields fixed at 1920 by 1080 in this stub. Unity's Screen.width and
        /// height are read-only and report the real window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        /// <summary>Raised for each enabled camera after LateUpdate (the frame's culling point).</summary>
        public static CameraCallback onPreCull;

        static readonly List<Camera> s_Live = new List<Camera>();

        static Camera()
        {
            // Cameras here only raise onPreCull after LateUpdate and draw nothing. Unity calls it
            // for each camera just before that camera culls.
            Engine.AfterLate += () =>
            {
                foreach (Camera c in s_Live.ToArray())
                {
                    if (!c || !c.isActiveAndEnabled) continue;
                    try { onPreCull?.Invoke(c); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            };
        }

        void OnEnable() { if (!s_Live.Contains(this)) s_Live.Add(this); }
        void OnDisable() { s_Live.Remove(this); }

        /// <summary>The first enabled camera tagged "MainCamera", else null.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in s_Live) if (c && c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        float m_Aspect = -1f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public int pixelWidth { get { return Math.Max(1, (int)(Screen.width * rect.width)); } }
        public int pixelHeight { get { return Math.Max(1, (int)(Screen.height * rect.height)); } }
        public float aspect { get { return m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight; } set { m_Aspect = value; } }

        /// <summary>The six frustum planes (left, right, bottom, top, near, far), normals pointing inward.</summary>
        internal Plane[] FrustumPlanes()
        {
            Quaternion q = transform.rotation;
            Vector3 pos = transform.position, fwd = q * Vector3.forward;
            var planes = new Plane[6];
            if (orthographic)
            {
                float h = orthographicSize, w = h * aspect;
                Vector3 right = q * Vector3.right, up = q * Vector3.up;
                planes[0] = new Plane(right, pos - right * w);
                planes[1] = new Plane(-right, pos + right * w);
                planes[2] = new Plane(up, pos - up * h);
                planes[3] = new Plane(-up, pos + up * h);
            }
            else
            {
                float h = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), w = h * aspect;
                planes[0] = new Plane((q * new Vector3(1f, 0f, w)).normalized, pos);
                planes[1] = new Plane((q * new Vector3(-1f, 0f, w)).normalized, pos);
                planes[2] = new Plane((q * new Vector3(0f, 1f, h)).normalized, pos);
                planes[3] = new Plane((q * new Vector3(0f, -1f, h)).normalized, pos);
            }
            planes[4] = new Plane(fwd, pos + fwd * nearClipPlane);
            planes[5] = new Plane(-fwd, pos + fwd * farClipPlane);
            return planes;
        }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera camera) { return camera.FrustumPlanes(); }

        /// <summary>False when the box lies wholly on the outer side of any plane.</summary>
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane p in planes)
            {
                Vector3 n = p.normal;
                float r = e.x * Mathf.Abs(n.x) + e.y * Mathf.Abs(n.y) + e.z * Mathf.Abs(n.z);
                if (Vector3.Dot(n, c) + p.distance + r < 0f) return false;
            }
            return true;
        }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode = AmbientMode.Skybox;
        public static Color ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static float ambientIntensity = 1f;
        public static SphericalHarmonicsL2 ambientProbe;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode
    {
        Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6,
        DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10
    }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }

    /// <summary>Nine RGB coefficients with value semantics (copy-on-write storage).</summary>
    public struct SphericalHarmonicsL2
    {
        float[] m_C;   // [rgb * 9 + coefficient]; null = all zero

        public float this[int rgb, int coefficient]
        {
            get
            {
                Check(rgb, coefficient);
                return m_C == null ? 0f : m_C[rgb * 9 + coefficient];
            }
            set
            {
                Check(rgb, coefficient);
                var c = m_C == null ? new float[27] : (float[])m_C.Clone();
                c[rgb * 9 + coefficient] = value;
                m_C = c;
            }
        }
        static void Check(int rgb, int k)
        {
            if (rgb < 0 || rgb > 2 || k < 0 || k > 8) throw new IndexOutOfRangeException("Invalid index!");
        }

        /// <summary>Uniform light: only the constant (L0) band changes.</summary>
        public void AddAmbientLight(Color color)
        {
            const float k = 3.5449077f;   // 2 * sqrt(pi): a constant colour projected onto the L0 basis
            this[0, 0] += color.r * k; this[1, 0] += color.g * k; this[2, 0] += color.b * k;
        }
    }
}
