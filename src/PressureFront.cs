/*
 * Computes the radius of an expanding dust front over time and builds and caches its visual
 * assets: a signal prefab, three particle pools and two repeat-wrapped generated textures. Prefab
 * stays null until Prepare runs, and EmitRadial and EmitDirectional pass it straight to Fx.Emit.
 * Prewarm touches the lazy assets so their generation cost is paid ahead of time, and it logs any
 * exception as a warning instead of throwing. Each pool and texture getter creates its object on
 * first access and returns the cached one afterwards.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using RoR2;

namespace PainMod
{
    /// <summary>Expanding pressure-front effect: prefab, particle pools,
    /// generated textures and the front's growth profile.</summary>
    public static class PressureFront
    {
        public static GameObject Prefab;
        static ParticleSystem torrent, haze, endDust;
        static Texture2D bandTex, sheenTex;

        public static bool Fracture = true;
        public static bool WideFissures = true;
        // Start: initial fraction of the radius, 0<=Start<1. Pow: growth curve exponent.
        public static float Start = 0.08f, Pow = 1.45f, DirT = 1.3f;

        public static void Prepare()
        {
            // The callback adds PressureFrontFx to the prefab object that MakeSignal builds.
            Prefab = Fx.MakeSignal("PainPressureFront", g => { g.AddComponent<PressureFrontFx>(); });
        }

        /// <summary>Builds the lazily created textures and related effect assets
        /// ahead of time so the first front does not hitch.</summary>
        public static void Prewarm()
        {
            try
            {
                // The discards only force the lazy getters to run.
                _ = BandTex; _ = SheenTex;
                _ = CrackTex.Tex; _ = FractureTex.Tex;
                PressureFrontFx.PrewarmWake();
                NagatoChamber.Prewarm();
            }
            catch (Exception e) { Plugin.Log.LogWarning("PAIN_PREWARM " + e.Message); }
        }

        /// <summary>Radius of the front at a given age for expansion time T:
        ///         F = R*(Start + (1-Start)*(1-(1-A/T)^Pow)).
        /// For age &lt;= 0 it returns half the starting radius.</summary>
        public static float Front(float age, float T, float R)
        {
            // Before expansion starts the front shows at half its starting size: R=10 gives
            // 10*0.08*0.5 = 0.4.
            if (age <= 0) return R * Start * 0.5f;
            // T is floored at 0.1 so a zero or tiny time cannot divide by zero. An age past T
            // clamps to 1, so the radius then holds at R. With R=10, T=2 and age=1, a=0.5 and
            // 0.5^1.45≈0.366, giving 10*(0.08+0.92*0.634)≈6.63, so growth is fast early and slows
            // near R.
            float a = Mathf.Clamp01(age / Mathf.Max(0.1f, T));
            return R * (Start + (1 - Start) * (1 - Mathf.Pow(1 - a, Pow)));
        }

        /// <summary>Emits a radial front.</summary>
        public static void EmitRadial(Vector3 at, float R, Vector3 from)
            => Fx.Emit(Prefab, at, R, from);

        /// <summary>Emits a directional front along the flattened direction,
        /// with the half-angle encoded above 100.</summary>
        public static void EmitDirectional(Vector3 at, Vector3 dir, float R, float half)
            => Fx.Emit(Prefab, at, R, at + Aim.Flat(dir), 100f + half);

        /// <summary>Radial expansion time, from tuning.</summary>
        public static float RadialT => Tuning.CataExpand.Value;

        public static ParticleSystem EndDustPool
        {
            get
            {
                // Unity's overloaded bool test also treats a destroyed pool as missing, so it is
                // rebuilt on the next access; the same holds for the other pools and textures.
                if (!endDust) endDust = Fx.Pool("PainFrontEndDust", PainFx.DustMat, 900, -0.015f, 0.9f,
                    size: AnimationCurve.EaseInOut(0, 0.55f, 1f, 1.5f),
                    col: Fx.Grad(0f, new Color(.56f, .53f, .48f, 0f), .12f, new Color(.56f, .53f, .48f, .72f),
                                  .7f, new Color(.54f, .51f, .47f, .5f), 1f, new Color(.54f, .51f, .47f, 0f)));
                return endDust;
            }
        }

        public static ParticleSystem Torrent
        {
            get
            {
                if (!torrent) torrent = Fx.Pool("PainFrontTorrent", PainFx.DustMat, 2600, -0.03f, 1.15f,
                    size: AnimationCurve.EaseInOut(0, 0.5f, 1f, 1.35f),
                    col: Fx.Grad(0f, new Color(.31f, .29f, .26f, 0f), .1f, new Color(.31f, .29f, .26f, .82f),
                                  .55f, new Color(.28f, .265f, .24f, .58f), 1f, new Color(.28f, .265f, .24f, 0f)));
                return torrent;
            }
        }

        public static ParticleSystem Haze
        {
            get
            {
                if (!haze) haze = Fx.Pool("PainFrontHaze", PainFx.DustMat, 500, -0.01f, 0.6f,
                    size: AnimationCurve.EaseInOut(0, 0.7f, 1f, 1.2f),
                    col: Fx.Grad(0f, new Color(.46f, .44f, .4f, 0f), .25f, new Color(.46f, .44f, .4f, .22f),
                                  1f, new Color(.46f, .44f, .4f, 0f)));
                return haze;
            }
        }

        /// <summary>Multi-octave periodic value noise, with opacity in alpha.
        /// Generated once, with a mip chain.</summary>
        public static Texture2D BandTex
        {
            get
            {
                if (bandTex) return bandTex;
                // The texture is created with a mip chain, which Apply(true) fills after the
                // pixels are written.
                Texture2D t = new Texture2D(256, 128, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Repeat;
                bandTex = t;
                Color[] p = new Color[256 * 128];
                // The fixed seed makes the noise identical on every run.
                System.Random rng = new System.Random(11);
                int[] Rs = { 6, 12, 24, 48 };
                int[] Rb = { 3, 6, 12, 24 };
                // The four octave weights sum to 1, so val stays within 0..1.
                float[] W = { .5f, .27f, .15f, .08f };
                float[][] lat = new float[4][];
                for (int o = 0; o < 4; o++)
                {
                    lat[o] = new float[Rs[o] * Rb[o]];
                    for (int i = 0; i < lat[o].Length; i++) lat[o][i] = (float)rng.NextDouble();
                }
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 256; x++)
                    {
                        float val = 0f;
                        for (int o = 0; o < 4; o++)
                        {
                            float fx = x / 256f * Rs[o], fy = y / 128f * Rb[o];
                            int x0 = (int)fx, y0 = (int)fy;
                            // SmoothStep eases the fractional lattice position, so cell borders
                            // show no linear creases.
                            float tx = Mathf.SmoothStep(0, 1, fx - x0), ty = Mathf.SmoothStep(0, 1, fy - y0);
                            // The neighbour index wraps to lattice cell 0, so the last cell blends
                            // into the first and the texture tiles under Repeat wrapping.
                            int x1 = (x0 + 1) % Rs[o], y1 = (y0 + 1) % Rb[o];
                            x0 %= Rs[o]; y0 %= Rb[o];
                            float[] L = lat[o]; int xw = Rs[o];
                            val += W[o] * Mathf.Lerp(Mathf.Lerp(L[y0 * xw + x0], L[y0 * xw + x1], tx), Mathf.Lerp(L[y1 * xw + x0], L[y1 * xw + x1], tx), ty);
                        }
                        // This maps val from 0.28..0.78 onto 0..1. For example val=0.53 gives
                        // n=0.5, luminance 0.81 and alpha 0.5.
                        float n = Mathf.Clamp01((val - 0.28f) / 0.5f);
                        float lum = 0.62f + 0.38f * n;
                        // The blue and green channels are scaled slightly below red, giving a warm
                        // tint, while alpha follows the eased noise.
                        p[y * 256 + x] = new Color(lum, lum * .97f, lum * .93f, Mathf.SmoothStep(0f, 1f, n));
                    }
                bandTex.SetPixels(p);
                bandTex.Apply(true);
                return bandTex;
            }
        }

        /// <summary>Independent high-frequency opacity sheen built from three
        /// crossed sine waves, fading out towards v=1.</summary>
        public static Texture2D SheenTex
        {
            get
            {
                if (sheenTex) return sheenTex;
                Texture2D t = new Texture2D(256, 64, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Repeat;
                sheenTex = t;
                Color[] p = new Color[256 * 64];
                System.Random rng = new System.Random(5);
                float[] ph = new float[6];
                for (int i = 0; i < 6; i++) ph[i] = (float)rng.NextDouble() * 6.28f;
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 256; x++)
                    {
                        // v divides by 63 so the last row reaches v=1 exactly. The sine
                        // frequencies 3, 7 and 13 are whole cycle counts across the width.
                        float u = x / 256f, v = y / 63f;
                        // The sine sum varies around 0.5 and is clamped. The envelope ramps in
                        // from 0.2 at v=0 to full strength near v=0.13, then (1-v)^1.6 fades it to
                        // zero at v=1; at v=0.5 it scales the value by about 0.33.
                        float s = Mathf.Clamp01(0.5f + 0.18f * Mathf.Sin(u * 6.28f * 3 + ph[0] + v * 2)
                            + 0.14f * Mathf.Sin(u * 6.28f * 7 + ph[1] - v * 5)
                            + 0.1f * Mathf.Sin(u * 6.28f * 13 + ph[2] + v * 9))
                            * Mathf.Pow(1 - v, 1.6f) * Mathf.Clamp01(v * 6 + 0.2f);
                        // Colour is left white so the texture only modulates opacity.
                        p[y * 256 + x] = new Color(1, 1, 1, s);
                    }
                sheenTex.SetPixels(p);
                // Apply(true) uploads the pixels and rebuilds the mip chain.
                sheenTex.Apply(true);
                return sheenTex;
            }
        }
    }
}
