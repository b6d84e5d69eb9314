/*
 * Gravity-themed effects. PainFx is a static kit of prefabs, lazily built materials, meshes and
 * particle pools, and the FxBase classes below spawn from it. Prepare must run first, because
 * Impact, LevitateStart and the Burst calls pass its prefab fields straight to Fx.Emit or
 * Fx.Local. Each effect reads origin, start, scale, genericFloat or rootObject from data, throws
 * one-shot dust and grit into the shared DustPool and GritPool in Begin, and animates a distortion
 * mesh in LateUpdate from Age. That mesh uses PainFx.Distort, which may stay null; ShinraWaveFx
 * then falls back to EdgeMat, and the others skip their lens.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PainMod
{
    public static class PainFx
    {
        public static readonly Color Pale = new Color(0.92f, 0.93f, 0.97f);
        public static readonly Color Earth = new Color(0.62f, 0.56f, 0.48f);
        public static readonly Color Rinne = new Color(0.72f, 0.62f, 0.95f);

        /// <summary>
        /// Prefab handles filled by Prepare; they stay null until it runs.
        /// </summary>
        public static GameObject Wave, Impact_, Pull, Hold, Burst, Impale, PullBig;

        private static Material distort;
        /// <summary>
        /// The -99 start lets the first read of Distort try a load at once. Later attempts are at
        /// least 5 seconds of real time apart.
        /// </summary>
        private static float distortTriedAt = -99f;
        private static int distortTries;
        /// <summary>
        /// Tried in order on each attempt; the first key that yields a non-null material wins.
        /// </summary>
        private static readonly string[] DistortKeys = {
            "RoR2/Base/Common/VFX/Distortion/matDistortionFaded.mat",
            "RoR2/Base/Common/VFX/matDistortionFaded.mat",
            "RoR2/Base/Common/VFX/Distortion/matDistortion.mat",
            "RoR2/Base/Common/VFX/matDistortion.mat"
        };

        public static void Prepare()
        {
            // Each call builds a named prefab and adds one FxBase subclass to it through the
            // callback.
            Wave = Fx.MakeEffect("PainShinraWave", g => g.AddComponent<ShinraWaveFx>());
            Impact_ = Fx.MakeEffect("PainImpact", g => g.AddComponent<GravImpactFx>());
            Pull = Fx.MakeEffect("PainPull", g => g.AddComponent<PullFx>());
            Hold = Fx.MakeEffect("PainHold", g => g.AddComponent<HoldFx>());
            Burst = Fx.MakeEffect("PainBurst", g => g.AddComponent<BurstFx>());
            Impale = Fx.MakeEffect("PainImpale", g => g.AddComponent<ImpaleFx>());
            PullBig = Fx.MakeEffect("PainPullBig", g => g.AddComponent<PullBigFx>());
        }

        public static void Impact(Vector3 p, Vector3 normal, float scale)
        {
            // start is placed one unit along normal, so GravImpactFx recovers the normal as start
            // minus origin.
            Fx.Emit(Impact_, p, scale, p + normal);
        }

        public static void LevitateStart(CharacterBody b)
        {
            if (b == null)
                return;
            // The burst sits at the feet, and its start is one unit straight above them.
            Fx.Local(Burst, b.footPosition, 1.3f, b.footPosition + Vector3.up);
        }

        // ---- distortion material: try keys until one resolves, cache positive result only ----
        public static float DistortBoost = 3f;   // how hard the gravity distortion bends light

        /// <summary>
        /// Callers must handle null: the getter returns null until an attempt succeeds, and also
        /// after all attempts have failed.
        /// </summary>
        public static Material Distort
        {
            get
            {
                // At most four attempts are made in total. After the fourth failure the property
                // returns null from then on, and after a success it returns the cached copy
                // without loading again.
                if (distort == null && distortTries < 4 && Time.realtimeSinceStartup - distortTriedAt > 5f)
                {
                    distortTriedAt = Time.realtimeSinceStartup; distortTries++;
                    string used = "";
                    foreach (string key in DistortKeys)
                    {
                        // Any exception from a load is swallowed, leaving distort null so the next
                        // key is tried.
                        try { distort = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<Material>(key).WaitForCompletion(); }
                        catch (System.Exception) { }
                        if (distort != null)
                        {
                            used = key;
                            // The loaded material is copied so that Boost raises values on this
                            // instance, not on the loaded asset itself.
                            distort = new Material(distort);
                            // DistortBoost is read here once, so changing it after a successful
                            // load does not affect the cached material.
                            Boost(distort);
                            break;
                        }
                    }
                    Plugin.Log.LogInfo("PAIN_FX distortion try " + distortTries + " = " + (distort != null ? used + " shader=" + distort.shader.name : "none"));
                }
                return distort;
            }
        }

        // The common distortion shader exposes a magnitude/strength param by name.
        static void Boost(Material m)
        {
            // Multiplies every Float or Range property whose lower-cased name contains magnitude,
            // strength, distort or intensity and whose value is above zero. With DistortBoost at
            // 3, a magnitude of 0.1 becomes 0.3; zero and negative values are left alone.
            var sh = m.shader;
            for (int i = 0; i < sh.GetPropertyCount(); i++)
            {
                string name = sh.GetPropertyName(i);
                var t = sh.GetPropertyType(i);
                if (t != UnityEngine.Rendering.ShaderPropertyType.Float &&
                    t != UnityEngine.Rendering.ShaderPropertyType.Range) continue;
                float cur = m.GetFloat(name);
                string low = name.ToLowerInvariant();
                if ((low.Contains("magnitude") || low.Contains("strength") || low.Contains("distort") || low.Contains("intensity")) && cur > 0f)
                    m.SetFloat(name, cur * DistortBoost);
            }
        }

        // ---- fallback lens: soft additive field edge, used when no distortion material resolves
        static Texture2D edgeTex;
        static Material edgeMat;

        public static Texture2D EdgeTex
        {
            get
            {
                if (edgeTex != null) return edgeTex;
                // 64×64 RGBA with mipmaps, clamped so the faded borders do not wrap into each
                // other.
                edgeTex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                var pix = new Color[4096];
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // u and v run from 0 to 1 inclusive across the 64 texels.
                        float u = x / 63f, v = y / 63f;
                        // bright in the middle, fading towards the edges, with a light shimmer
                        float ring = Mathf.Pow(Mathf.Sin(u * Mathf.PI), 0.7f);
                        // Like ring, this factor is 0 at the borders, so every edge texel gets
                        // alpha 0.
                        float faint = Mathf.Pow(Mathf.Sin(v * Mathf.PI), 0.5f);
                        // Shimmer ranges from 0.4 to 1.0 and stripes mostly along u, bent by v.
                        float shimmer = 0.7f + 0.3f * Mathf.Sin(u * 40f + Mathf.Sin(v * 9f) * 3f);
                        pix[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(ring * faint * shimmer));
                    }
                // Apply uploads the pixels and builds the mip levels.
                edgeTex.SetPixels(pix); edgeTex.Apply();
                return edgeTex;
            }
        }

        /// <summary>
        /// Built on first read from EdgeTex, with a pale tint at alpha 0.25 so the fallback lens
        /// stays faint.
        /// </summary>
        public static Material EdgeMat { get { if (edgeMat == null) { edgeMat = Fx.Additive(EdgeTex); edgeMat.SetColor("_TintColor", new Color(0.85f, 0.88f, 0.95f, 0.25f)); } return edgeMat; } }
        static Material dust;
        public static Material DustMat { get { if (dust == null) dust = Fx.Soft3D(Fx.AlphaTex(Fx.Cloud), .6f, 3010); return dust; } }

        // a flat half-ring strip from centre direction (0,0,1) spanning ±halfDeg
        public static Mesh Band(float halfDeg, int seg = 24)
        {
            // Builds seg+1 vertex pairs on a unit-radius arc from -halfDeg to +halfDeg, each a
            // bottom point at height 0 and a top point at height 1. Neighbouring pairs are joined
            // by two triangles, so seg 24 gives 50 vertices and 48 triangles. UV x marks bottom
            // (0) or top (1), and UV y runs 0..1 along the arc.
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.Lerp(-halfDeg, halfDeg, i / (float)seg) * Mathf.Deg2Rad;
                var d = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                verts.Add(d); verts.Add(d + Vector3.up);
                uvs.Add(new Vector2(0f, i / (float)seg)); uvs.Add(new Vector2(1f, i / (float)seg));
                // b indexes the current pair's bottom vertex; the two triangles use it, the
                // previous pair, and the current top vertex.
                if (i > 0) { int b = i * 2; tris.AddRange(new[] { b - 2, b - 1, b, b, b - 1, b + 1 }); }
            }
            var m = new Mesh(); m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateTangents();   // distortion-class shaders read tangents
            m.RecalculateBounds(); m.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);  // fixed bounds so the strip isn't culled
            return m;
        }

        static Mesh sphere;
        /// <summary>
        /// Built once: the built-in sphere primitive's mesh is copied, the temporary object is
        /// destroyed, and tangents are added to the copy.
        /// </summary>
        public static Mesh Sphere
        { get { if (sphere == null) { var t = GameObject.CreatePrimitive(PrimitiveType.Sphere); sphere = UnityEngine.Object.Instantiate(t.GetComponent<MeshFilter>().sharedMesh); UnityEngine.Object.Destroy(t); sphere.RecalculateTangents(); } return sphere; } }
        static Mesh quad;
        /// <summary>
        /// A copy of Fx.QuadMesh, so tangents are added without touching the shared mesh.
        /// </summary>
        public static Mesh Quad
        { get { if (quad == null) { quad = UnityEngine.Object.Instantiate(Fx.QuadMesh); quad.RecalculateTangents(); } return quad; } }

        public static GameObject MeshObj(Transform parent, Mesh mesh, Material mat, string name)
        {
            // SetParent with false keeps the child's local identity transform, so it sits exactly
            // on the parent.
            var g = new GameObject(name); g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = g.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return g;
        }

        static ParticleSystem dustPool;
        /// <summary>
        /// Built on first use from DustMat in the Earth colour. Fx.Grad receives alternating key
        /// times and colours whose alpha goes 0, .55 at .12, .32 at .6 and back to 0 at 1.
        /// </summary>
        public static ParticleSystem DustPool { get { if (dustPool == null) dustPool = Fx.Pool("PainDustPool", DustMat, 900, -.02f, 1.6f, AnimationCurve.EaseInOut(0, .45f, 1, 1.6f), Fx.Grad(0f, new Color(Earth.r, Earth.g, Earth.b, 0f), .12f, new Color(Earth.r, Earth.g, Earth.b, .55f), .6f, new Color(Earth.r, Earth.g, Earth.b, .32f), 1f, new Color(Earth.r, Earth.g, Earth.b, 0f))); return dustPool; } }

        static ParticleSystem gritPool;
        static Material gritMat;
        public static ParticleSystem GritPool
        {
            get
            {
                // Built once. It is dark brown and rendered stretched, so fast grit reads as short
                // streaks.
                if (gritPool == null)
                {
                    gritMat = Fx.AlphaTex(Fx.Soft);
                    gritPool = Fx.Pool("PainGritPool", gritMat, 600, 1.4f, .4f, AnimationCurve.Linear(0, 1, 1, .6f),
                        Fx.Grad(0f, new Color(.30f, .26f, .22f, 0.9f), .8f, new Color(.30f, .26f, .22f, 0.8f), 1f, new Color(.30f, .26f, .22f, 0f)));
                    var psr = gritPool.GetComponent<ParticleSystemRenderer>();
                    psr.renderMode = ParticleSystemRenderMode.Stretch;
                    psr.velocityScale = .04f; psr.lengthScale = 1.5f;
                }
                return gritPool;
            }
        }

        // dust and grit kicked up from the ground below p
        public static void GroundDust(Vector3 p, Vector3 dir, float size, int n, float speed)
        {
            // Probes from two units above p with a reach of 7; if no ground is found, nothing is
            // emitted at all.
            Vector3 ground;
            if (!Combat.TryGround(p + Vector3.up * 2f, 7f, out ground))
                return;
            // n soft dust puffs jittered around the ground point, pushed along dir at 0.5..1 ×
            // speed and lifted 0.5..2.2.
            for (int i = 0; i < n; i++)
                Fx.One(DustPool, ground + Random.insideUnitSphere * size * 0.3f + Vector3.up * size * 0.25f,
                       dir * speed * UnityEngine.Random.Range(0.5f, 1f) + Vector3.up * UnityEngine.Random.Range(0.5f, 2.2f),
                       size * UnityEngine.Random.Range(0.7f, 1.3f), UnityEngine.Random.Range(0.8f, 1.5f), 1f);
            // n grit flecks from just above the ground, thrown along dir and upward at 1.3 ×
            // speed.
            for (int i = 0; i < n; i++)
                Fx.One(GritPool, ground + Vector3.up * 0.2f,
                       (dir * UnityEngine.Random.Range(0.6f, 1.2f) + Vector3.up * UnityEngine.Random.Range(0.4f, 1f)) * speed * 1.3f,
                       UnityEngine.Random.Range(0.05f, 0.12f), UnityEngine.Random.Range(0.4f, 0.8f), 0f);
        }
    }

    // The push wave: a single lens travelling the range at level 1, otherwise
    // a fan of lens pockets sweeping the arc, with rocks and dust along the way.
    public sealed class ShinraWaveFx : FxBase
    {
        /// <summary>
        /// Level is 1..4, but every branch treats 3 and 4 the same.
        /// </summary>
        int level;
        float half, range, T, height;
        Vector3 dir;
        GameObject band, edge, lens;
        Material lensMat, edgeM;
        /// <summary>
        /// Both start at 0, so the first LateUpdate throws rocks and dust at once.
        /// </summary>
        float nextDust, nextRock;

        protected override void Begin()
        {
            // genericFloat packs the level in thousands and the half-angle in the remainder. 2060
            // gives level 2 and half 60. 45 gives level 1 and half max(4, -955) = 4.
            float g = data.genericFloat;
            level = Mathf.Clamp(Mathf.FloorToInt(g / 1000f), 1, 4);
            half = Mathf.Max(4f, g - level * 1000f);
            range = Mathf.Max(2f, data.scale);
            // The aim runs from origin towards start, with forward as the fallback when the two
            // nearly coincide.
            dir = data.start - data.origin; dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
            right = Vector3.Cross(Vector3.up, Aim.Flat(dir));
            // The sweep time T is .2, .42 or .62; life adds .5 so dust and rocks can settle.
            T = level == 1 ? .2f : level == 2 ? .42f : .62f;
            height = level == 1 ? 2.2f : level == 2 ? 4.5f : 9f;
            life = T + .5f;
            transform.position = data.origin;
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);

            var d = PainFx.Distort;
            // With no distortion material the lenses use the soft additive EdgeMat instead.
            var mat = d != null ? d : PainFx.EdgeMat;
            if (level == 1)
            {
                // released shell: the distorting lens travelling the range
                lens = PainFx.MeshObj(transform, PainFx.Sphere, mat, "lens");
                // Reading .material makes a per-renderer copy, which OnDestroy destroys.
                lensMat = lens.GetComponent<Renderer>().material;
                Fx.Local(PainFx.Burst, data.origin, .7f, data.origin + dir, 2f);
            }
            else
            {
                // 7 pockets, or 11 at level 3 and up. Each gets a random offset of ±.35 that
                // varies its size and reach.
                int n = level >= 3 ? 11 : 7;
                lenses = new GameObject[n]; lensOff = new float[n];
                for (int i = 0; i < n; i++)
                { lenses[i] = PainFx.MeshObj(transform, PainFx.Sphere, mat, "pocket" + i); lensOff[i] = UnityEngine.Random.Range(-.35f, .35f); }
                Fx.Local(PainFx.Burst, data.origin, level == 2 ? 1.2f : 2f, data.origin + dir, 2f);
            }
            float amp = level == 1 ? .5f : level == 2 ? 1.2f : 2.6f;
            // Amplitude grows with level, and the other two values grow at level 3 and up.
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = amp, frequency = 20f }, level >= 3 ? .55f : .3f, range + 20f, true);
        }

        private GameObject[] lenses;
        private float[] lensOff;
        private Vector3 right;
        void OnDestroy() { if (lensMat) Destroy(lensMat); }

        void LateUpdate()
        {
            // e eases out the sweep: at u 0.5, e is 0.75, so the wave covers most of its range
            // early.
            float u = Mathf.Clamp01(Age / T), e = 1f - (1f - u) * (1f - u);
            if (level == 1 && lens != null)
            {
                float r = Mathf.Lerp(.5f, range, e);   // leading edge stops at range
                lens.transform.position = data.origin + dir * r;
                // The lens grows from 0.6 to 1.8 and the last factor stays 1 until u ≈ 0.82, so at
                // u = 1 the scale is 1.8 × 0.45 = 0.81.
                float ws = Mathf.Lerp(.6f, 1.8f, u) * Mathf.Clamp01((1.15f - u) * 3f);
                lens.transform.localScale = Vector3.one * Mathf.Max(.01f, ws);
                // Return keeps level 1 away from the pocket, rock and dust code.
                if (Age > T + .05f) lens.SetActive(false);
                return;
            }
            if (lenses == null) return;
            float rad = Mathf.Lerp(1f, range, e);
            // fade is 1 until u ≈ 0.83 and bottoms at 0.32 when u is 1, so hiding the pockets
            // rests on the age check below.
            float fade = Mathf.Clamp01((1.08f - u) * 4f);
            for (int i = 0; i < lenses.Length; i++)
            {
                if (lenses[i] == null) continue;
                // Pockets spread evenly over 92% of the arc, from -half to +half, around the
                // flattened aim.
                Vector3 a = Quaternion.AngleAxis(Mathf.Lerp(-half, half, lenses.Length == 1 ? .5f : i / (lenses.Length - 1f)) * .92f, Vector3.up) * Aim.Flat(dir);
                // Size grows from 1.5 to 4.8, or to 7.5 at level 3 and up, varied ±14% per pocket
                // and scaled by fade.
                float ws = Mathf.Lerp(1.5f, level >= 3 ? 7.5f : 4.8f, e) * (1f + lensOff[i] * .4f) * fade;
                // Reach is varied ±2.8% per pocket, and pockets rise as they grow.
                lenses[i].transform.position = data.origin + a * rad * (1f + lensOff[i] * .08f) + Vector3.up * (ws * .35f - .6f);
                // Each pocket is flattened along its own direction of travel.
                lenses[i].transform.localScale = new Vector3(ws, ws * .8f, ws * .55f);
                lenses[i].transform.rotation = Quaternion.LookRotation(a);
                lenses[i].SetActive(Age < T + .05f && ws > .05f);
            }
            if (u < 1f && Time.time >= nextRock)   // rocks thrown up along the sweep
            {
                // Rocks come every .09 s, or every .05 s at level 3 and up, only while the sweep
                // is still running.
                nextRock = Time.time + (level >= 3 ? .05f : .09f);
                Vector3 ra = Quaternion.AngleAxis(UnityEngine.Random.Range(-half, half), Vector3.up) * Aim.Flat(dir);
                RaycastHit h;
                // Casts down from three units above a random point on the wavefront over 8 units,
                // against world geometry only; a miss throws no rock.
                if (Physics.Raycast(data.origin + ra * rad + Vector3.up * 3f, Vector3.down, out h, 8f, RoR2.LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    RockKit.Throw(h.point + Vector3.up * .3f, ra * UnityEngine.Random.Range(9f, 16f) + Vector3.up * UnityEngine.Random.Range(5f, 10f), UnityEngine.Random.Range(.25f, level >= 3 ? .8f : .5f), UnityEngine.Random.Range(1.2f, 2f));
            }
            if (u < 1f && Time.time >= nextDust)
            {
                // Every .05 s, or .035 s at level 3 and up, 4 or 7 random points on the wavefront
                // each get one dust puff and one grit fleck, pushed outward.
                nextDust = Time.time + (level >= 3 ? .035f : .05f);
                int n = level >= 3 ? 7 : 4;
                for (int i = 0; i < n; i++)
                {
                    Vector3 a = Quaternion.AngleAxis(UnityEngine.Random.Range(-half, half), Vector3.up) * Aim.Flat(dir);
                    PainFx.GroundDust(data.origin + a * rad, a, level >= 3 ? 4.2f : 2.8f, 1, level >= 3 ? 16f : 11f);
                }
            }
        }
    }

    public sealed class GravImpactFx : FxBase
    {
        protected override void Begin()
        {
            life = .9f;
            // Counts follow size held to .4..3: size 1 gives 8 dust, 12 grit and 6 debris, while
            // size 3 gives 24, 36 and 12.
            float size = Mathf.Clamp(data.scale, .4f, 3f);
            // Impact sets start to origin plus the surface normal, so n points away from the
            // surface.
            Vector3 n = (data.start - data.origin).normalized;
            // dust cone and grit along the impact normal
            for (int i = 0; i < Mathf.RoundToInt(8 * size); i++)
                Fx.One(PainFx.DustPool, data.origin + Random.insideUnitSphere * .4f * size, (n + Random.insideUnitSphere) * 3.5f * size, Random.Range(1f, 2f) * size, Random.Range(.7f, 1.3f), 1f);
            for (int i = 0; i < Mathf.RoundToInt(12 * size); i++)
                Fx.One(PainFx.GritPool, data.origin, (n + Random.insideUnitSphere * .9f) * Random.Range(6f, 13f) * size, Random.Range(.05f, .12f), Random.Range(.4f, .8f), 0f);
            Fx.Debris(data.origin, .4f * size, Mathf.RoundToInt(3 + 3 * size), 6f * size);
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = .6f * size, frequency = 22f }, .22f, 30f, true);
            RoR2.Util.PlaySound("Play_Pain_S_Impact", gameObject);
        }
    }

    // the gravity pull: streaks of stretched light flowing from the start
    // towards the origin, plus a short-lived distortion lens.
    public sealed class PullFx : FxBase
    {
        /// <summary>
        /// Shared by every pull and built on the first Begin.
        /// </summary>
        static ParticleSystem pool;
        static Material mat;
        GameObject lens;

        protected override void Begin()
        {
            life = .5f;
            if (pool == null)
            {
                mat = Fx.Additive(Fx.Soft);
                mat.SetColor("_TintColor", new Color(.75f, .75f, .85f, .35f));
                pool = Fx.Pool("PainPullStreaks", mat, 300, 0f, 0f, AnimationCurve.Linear(0, 1, 1, .4f),
                    Fx.Grad(0f, new Color(1, 1, 1, 0f), .2f, new Color(1, 1, 1, .7f), 1f, new Color(1, 1, 1, 0f)));
                var psr = pool.GetComponent<ParticleSystemRenderer>();
                psr.renderMode = ParticleSystemRenderMode.Stretch;
                psr.velocityScale = .06f; psr.lengthScale = 2f;
            }
            // emit along the travel: start→origin, lifetimes scaled so streaks
            // end around the origin
            Vector3 dir = data.origin - data.start; float dist = dir.magnitude;
            // If start equals origin, dist is 0 and n is the zero vector, so the streaks stay
            // still.
            Vector3 n = dir / Mathf.Max(.01f, dist);
            for (int i = 0; i < 28; i++)
            {
                // Each streak starts within 1.6 of start, pushed up to halfway towards origin.
                Vector3 jitter = Random.insideUnitSphere * 1.6f + n * Random.Range(0f, dist * .5f);
                Vector3 p = data.start + jitter;
                // Lifetime is the remaining distance over 35, capped at .45. From 14 units out it
                // is 0.4, and at 35 units per second a streak covers those 14 units.
                Fx.One(pool, p, n * Random.Range(25f, 45f), Random.Range(.04f, .1f), Mathf.Min(.45f, (data.origin - p).magnitude / 35f), 0f);
            }

            var d = PainFx.Distort;
            if (d != null)
            {
                // warped compression ahead of the pull, fades as the mass closes
                lens = PainFx.MeshObj(transform, PainFx.Sphere, d, "lens");
                // Replaced on the first LateUpdate, which starts the lens at 0.5.
                lens.transform.localScale = Vector3.one * .9f;
            }
        }

        void LateUpdate()
        {
            if (lens != null)
            {
                float t = Mathf.Clamp01(1f - Age / .45f);
                // t runs from 1 to 0 over .45 of Age, so the scale goes 0.5, then 1.2 at Age .225,
                // then 0.5 again before the lens is hidden.
                lens.transform.localScale = Vector3.one * Mathf.Max(.01f, .5f + .7f * Mathf.Sin(t * Mathf.PI));
                if (t <= 0f) lens.SetActive(false);
            }
        }
    }

    // levitation shell: a distortion bubble around the held body.
    public sealed class HoldFx : FxBase
    {
        GameObject shell;
        Transform root;
        float dur, rad;

        protected override void Begin()
        {
            // genericFloat is the hold time, held to .2..12; life adds .2 so the shell can close
            // first.
            dur = Mathf.Clamp(data.genericFloat, .2f, 12f);
            life = dur + .2f;
            root = data.rootObject != null ? data.rootObject.transform : null;
            var body = data.rootObject != null ? data.rootObject.GetComponent<CharacterBody>() : null;
            // The radius is 2.6 body radii held to 1.2..9, or 1.6 with no body, then times scale
            // if it is positive. A body radius of 1 at scale 1.5 gives 3.9.
            rad = (body != null ? Mathf.Clamp(body.radius * 2.6f, 1.2f, 9f) : 1.6f) * (data.scale > 0f ? data.scale : 1f);
            var d = PainFx.Distort;
            if (d != null)
                shell = PainFx.MeshObj(transform, PainFx.Sphere, d, "shell");
        }

        void LateUpdate()
        {
            // Without a distortion shell the effect neither follows the body nor draws anything.
            if (shell == null) return;
            // The Unity null check turns false once the root is destroyed, and the effect then
            // stays where it was.
            if (root != null)
            {
                // follow the body's core, not its feet
                var cb = root.GetComponent<CharacterBody>();
                transform.position = cb != null ? cb.corePosition : root.position;
            }
            // inE ramps in over the first .12 and out over the last .15 before dur. A ±5% wobble
            // is then applied to the size.
            float t = Age, inE = Mathf.Clamp01(t / .12f) * Mathf.Clamp01((dur - t) / .15f);
            shell.transform.localScale = Vector3.one * Mathf.Max(.01f, rad * inE * (1f + .05f * Mathf.Sin(t * 9f)));
            // Spins 90° per second about its vertical axis.
            shell.transform.Rotate(0f, 90f * Time.deltaTime, 0f);
            if (t > dur) shell.SetActive(false);
        }
    }

    // a ring of ground dust and a briefly growing distortion lens.
    public sealed class BurstFx : FxBase
    {
        GameObject lens;
        protected override void Begin()
        {
            life = .6f;
            // s floors the dust size at .3; the lens below uses the raw data.scale.
            float s = Mathf.Max(.3f, data.scale);
            Vector3 g;
            // The 14 puffs are evenly spaced round a ring of .5 × s and thrown outward, but only
            // if ground is found under the origin.
            if (Combat.TryGround(data.origin + Vector3.up, 4f, out g))
                for (int i = 0; i < 14; i++)
                {
                    float a = i / 14f * Mathf.PI * 2f; Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Fx.One(PainFx.DustPool, g + d * .5f * s + Vector3.up * .2f, d * 6f * s + Vector3.up * .6f, s * Random.Range(.6f, 1f), Random.Range(.5f, .9f), 1f);
                }
            var mat = PainFx.Distort;
            if (mat != null) lens = PainFx.MeshObj(transform, PainFx.Sphere, mat, "lens");
        }
        void LateUpdate()
        {
            if (lens == null) return;
            float t = Mathf.Clamp01(Age / .4f);
            // Over .4 of Age the scale is scale × (.3 + 1.6t) × (1 − t²). At scale 1 it starts at
            // .3, is about .83 at t .5, and reaches 0 at t 1.
            lens.transform.localScale = Vector3.one * Mathf.Max(.01f, data.scale * (.3f + 1.6f * t)) * (1f - t * t);
            if (t >= 1f) lens.SetActive(false);
        }
    }

    // the impale opener: grit thrown through the victim along the strike from the hand, and a
    // lens pinned on the victim's core that shrinks away.
    public sealed class ImpaleFx : FxBase
    {
        GameObject lens;
        Transform root;

        protected override void Begin()
        {
            life = .5f;
            // The victim's transform, which LateUpdate uses to keep the lens on its core.
            root = data.rootObject != null ? data.rootObject.transform : null;
            // start is Pain's hand and origin the victim's core, so n runs along the strike.
            Vector3 n = (data.origin - data.start).normalized;
            // Ten grit flecks burst from the victim onward along the strike, spread by up to .7
            // sideways.
            for (int i = 0; i < 10; i++)
                Fx.One(PainFx.GritPool, data.origin, (n + Random.insideUnitSphere * .7f) * Random.Range(5f, 10f), Random.Range(.05f, .1f), Random.Range(.3f, .6f), 0f);
            var d = PainFx.Distort;
            if (d != null) lens = PainFx.MeshObj(transform, PainFx.Sphere, d, "lens");
        }

        void LateUpdate()
        {
            if (lens == null) return;
            if (root != null)
            {
                var cb = root.GetComponent<CharacterBody>();
                transform.position = cb != null ? cb.corePosition : root.position;
            }
            // The lens starts at 1.8 victim radii (scale held to .5..4) and is gone at .4 s.
            float t = Mathf.Clamp01(Age / .4f);
            // Scale 2 gives 3.6 at first and 2.7 at t .5.
            lens.transform.localScale = Vector3.one * Mathf.Max(.01f, Mathf.Clamp(data.scale, .5f, 4f) * 1.8f * (1f - t * t));
            if (t >= 1f) lens.SetActive(false);
        }
    }

    // the mass pull: ground dust drawn in from the pull radius towards Pain, and a lens between
    // his hands that swells and collapses.
    public sealed class PullBigFx : FxBase
    {
        GameObject lens;

        protected override void Begin()
        {
            life = .8f;
            // r is the pull radius, floored at 2.
            float r = Mathf.Max(2f, data.scale);
            for (int i = 0; i < 24; i++)
            {
                // 24 directions around the radius; each puff is fast enough to cover it in .7 s.
                float a = i / 24f * Mathf.PI * 2f; Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                Vector3 g;
                // Each puff is thrown inward at r/.7 × (.7..1) with a .7 lifetime, so it travels
                // 70–100% of r. With r 7 the speed is 7–10, covering 4.9–7. A point with no ground
                // below gets no puff.
                if (Combat.TryGround(data.origin + d * r + Vector3.up * 2f, 7f, out g))
                    Fx.One(PainFx.DustPool, g + Vector3.up * .3f, -d * (r / .7f) * Random.Range(.7f, 1f), Random.Range(1.2f, 2.2f), .7f, 1f);
            }
            var mat = PainFx.Distort;
            // The lens is set to the world position data.start, between the hands, rather than at
            // the effect's origin.
            if (mat != null) { lens = PainFx.MeshObj(transform, PainFx.Sphere, mat, "lens"); lens.transform.position = data.start; }
        }

        void LateUpdate()
        {
            if (lens == null) return;
            // Swells to 2.4 at .3 s and collapses back to nothing at .6 s.
            float t = Mathf.Clamp01(Age / .6f);
            lens.transform.localScale = Vector3.one * Mathf.Max(.01f, 2.4f * Mathf.Sin(t * Mathf.PI));
            if (t >= 1f) lens.SetActive(false);
        }
    }
}
