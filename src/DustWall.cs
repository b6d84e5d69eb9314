using System.Collections.Generic;
using UnityEngine;

namespace PainMod
{
    /// <summary>
    /// Meshes and masks of the Catastrophe's dust walls and foot ring, each built once on first use
    /// and shared. The meshes are unit sized and scaled by their users.
    /// </summary>
    public static class DustWall
    {
        private static Mesh ring, band;
        private static Texture2D ringTex, tex;
        const int Seg = 64;

        /// <summary>A flat ring in XZ from radius 0.85 to 1. U runs around it, V from the inner
        /// edge (0) to the outer (1).</summary>
        public static Mesh Ring
        {
            get
            {
                if (ring) return ring;
                var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
                for (int i = 0; i <= Seg; i++)
                {
                    float a = i / (float)Seg * Mathf.PI * 2f;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    verts.Add(d * .85f); verts.Add(d);
                    uvs.Add(new Vector2(i / (float)Seg, 0f)); uvs.Add(new Vector2(i / (float)Seg, 1f));
                    if (i > 0) { int b = i * 2; tris.AddRange(new[] { b - 2, b, b - 1, b - 1, b, b + 1 }); }
                }
                ring = new Mesh { name = "PainDustRing" };
                ring.SetVertices(verts); ring.SetUVs(0, uvs); ring.SetTriangles(tris, 0);
                ring.RecalculateNormals(); ring.RecalculateBounds();
                return ring;
            }
        }

        /// <summary>64² RGBA: the ring's cross-section, white with a soft peak across V and
        /// transparent at both edges.</summary>
        public static Texture2D RingTex
        {
            get
            {
                if (ringTex) return ringTex;
                const int N = 64;
                ringTex = new Texture2D(N, N, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var px = new Color[N * N];
                for (int y = 0; y < N; y++)
                {
                    // Dividing by N - 1 puts the sine's zeros on the first and last rows.
                    float a = Mathf.Pow(Mathf.Sin(y / (N - 1f) * Mathf.PI), 1.5f);
                    for (int x = 0; x < N; x++) px[y * N + x] = new Color(1f, 1f, 1f, a);
                }
                ringTex.SetPixels(px); ringTex.Apply();
                return ringTex;
            }
        }

        /// <summary>An open cylinder of radius 1 from y 0 to 1. U goes four times around so the
        /// dust tiles without stretching; V runs up.</summary>
        public static Mesh Band
        {
            get
            {
                if (band) return band;
                var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
                for (int i = 0; i <= Seg; i++)
                {
                    float a = i / (float)Seg * Mathf.PI * 2f;
                    var d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    verts.Add(d); verts.Add(d + Vector3.up);
                    uvs.Add(new Vector2(i * 4f / Seg, 0f)); uvs.Add(new Vector2(i * 4f / Seg, 1f));
                    if (i > 0) { int b = i * 2; tris.AddRange(new[] { b - 2, b - 1, b, b, b - 1, b + 1 }); }
                }
                band = new Mesh { name = "PainDustBand" };
                band.SetVertices(verts); band.SetUVs(0, uvs); band.SetTriangles(tris, 0);
                band.RecalculateNormals(); band.RecalculateBounds();
                return band;
            }
        }

        /// <summary>64² RGBA: soft dust, two octaves of value noise on lattices that wrap, so the
        /// Repeat texture tiles without a seam.</summary>
        public static Texture2D Tex
        {
            get
            {
                if (tex) return tex;
                const int N = 64;
                tex = new Texture2D(N, N, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat };
                // The seed is fixed, so the dust is identical every run.
                var rnd = new System.Random(17);
                float[,] coarse = new float[4, 4], fine = new float[8, 8];
                for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) coarse[x, y] = (float)rnd.NextDouble();
                for (int y = 0; y < 8; y++) for (int x = 0; x < 8; x++) fine[x, y] = (float)rnd.NextDouble();
                var px = new Color[N * N];
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        float n = Noise(coarse, 4, x / (float)N, y / (float)N) * .65f + Noise(fine, 8, x / (float)N, y / (float)N) * .35f;
                        float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((n - .25f) / .6f));
                        px[y * N + x] = new Color(1f, 1f, 1f, a);
                    }
                tex.SetPixels(px); tex.Apply(true);
                return tex;
            }
        }

        // Bilinear value noise whose lattice index wraps, so u and v of 1 meet 0.
        static float Noise(float[,] g, int n, float u, float v)
        {
            float fx = u * n, fy = v * n;
            int x0 = (int)fx, y0 = (int)fy;
            float tx = Mathf.SmoothStep(0, 1, fx - x0), ty = Mathf.SmoothStep(0, 1, fy - y0);
            int x1 = (x0 + 1) % n, y1 = (y0 + 1) % n;
            return Mathf.Lerp(Mathf.Lerp(g[x0, y0], g[x1, y0], tx), Mathf.Lerp(g[x0, y1], g[x1, y1], tx), ty);
        }
    }
}
