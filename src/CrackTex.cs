using UnityEngine;

namespace PainMod
{
    /// <summary>
    /// The crack mask of the ground decals: the same branching cracks as CataFx.CrackTex, which is
    /// built once and shared.
    /// </summary>
    public static class CrackTex
    {
        public static Texture2D Tex => CataFx.CrackTex;
    }

    /// <summary>256² RGBA: a whole-area fracture of the radial front: straight rays from the
    /// centre crossed by wobbling rings, so the ground reads as broken plates; faded towards the
    /// edge, with Clamp wrap and a transparent border.</summary>
    public static class FractureTex
    {
        private static Texture2D tex;

        public static Texture2D Tex => tex ? tex : (tex = Build(5, 14, new[] { .22f, .41f, .6f, .8f }, .011f));

        /// <summary>
        /// Shared by both fracture masks: rays at jittered angles, rings each broken only where
        /// its own sine dips, lines of the given half width in texture units (-1..1 across).
        /// </summary>
        public static Texture2D Build(int seed, int rays, float[] rings, float width)
        {
            const int N = 256;
            var t = new Texture2D(N, N, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[N * N];
            // A fixed seed makes the pattern the same every time the texture is built.
            var rnd = new System.Random(seed);
            var ang0 = new float[rays];
            for (int i = 0; i < rays; i++)
                ang0[i] = (i + (float)rnd.NextDouble() * .6f - .3f) / rays * 360f;
            for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float u = (x - 128f) / 128f, v = (y - 128f) / 128f;
                float rr = Mathf.Sqrt(u * u + v * v);
                float ang = Mathf.Atan2(v, u) * Mathf.Rad2Deg;
                float g = 0;
                foreach (float a in ang0)
                {
                    // Angular offset times rr is an arc length, so the width holds at every radius.
                    float d = Mathf.DeltaAngle(ang, a) * Mathf.Deg2Rad * rr;
                    g = Mathf.Max(g, Mathf.Clamp01(1f - Mathf.Abs(d) / width));
                }
                foreach (float ring in rings)
                {
                    float wob = Mathf.Sin(ang * Mathf.Deg2Rad * 11f + ring * 13f) * .015f;
                    if (Mathf.Sin(ang * Mathf.Deg2Rad * 3f + ring * 29f) > -.6f)
                        g = Mathf.Max(g, Mathf.Clamp01(1f - Mathf.Abs(rr - ring - wob) / (width * .8f)));
                }
                // Zero from rr = 1, so the edge texels and corners are transparent.
                g *= Mathf.Clamp01((1f - rr) * 6f);
                px[y * N + x] = new Color(.05f, .04f, .035f, g * .9f);
            }
            // Apply(true) fills the mip chain requested at creation.
            t.SetPixels(px); t.Apply(true); return t;
        }
    }

    /// <summary>The fracture mask: the same build, finer, with more rays and rings.</summary>
    public static class FineFractureTex
    {
        private static Texture2D tex;

        public static Texture2D Tex => tex ? tex : (tex = FractureTex.Build(8, 22, new[] { .16f, .3f, .45f, .6f, .74f, .88f }, .008f));
    }
}
