/*
 * Builds the Catastrophe visuals: Prepare registers two effect prefabs, one carrying CataDomeFx
 * and one carrying CataBuildFx, and the prefab fields stay null until it runs. The crater mask is
 * drawn procedurally on first access and cached in a static field, and so is a crack mask.
 * GroundDecal turns a square area into a mesh that follows the world surface. CataDomeFx reads
 * data.scale as the radius and data.origin as the epicentre; a genericFloat of 1 selects a
 * lens-only variant. In Begin it spawns the dome, skin, ring, bands, decals, rocks, shake and
 * sounds; LateUpdate then scales and fades them with the front, and emits rocks and dust on
 * timers. CataBuildFx is the charge effect: it shrinks a lens while a second lens falls from
 * data.start to data.origin.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace PainMod
{
    // =========================================================================
    // PAIN_CATA — Catastrophe visual kit
    // Dome (distortion), skin, crack network + crater (ground-snapped decal
    // meshes), dust walls, expanding ring, rim rocks, screen shake. The
    // crack and crater masks are generated procedurally.
    // =========================================================================
    public static class CataFx
    {
        public static GameObject Prefab;    // PainCatastrophe — dome FX
        public static GameObject Build;     // PainCataBuild — charge

        /// <summary>
        /// Must run before either prefab is used; each call makes new prefabs and overwrites both
        /// fields.
        /// </summary>
        public static void Prepare()
        {
            Prefab = Fx.MakeEffect("PainCatastrophe", g => { g.AddComponent<CataDomeFx>(); });
            Build = Fx.MakeEffect("PainCataBuild", g => { g.AddComponent<CataBuildFx>(); });
        }

        // ---- procedurally generated crack/crater masks ----

        private static Texture2D crack, crater;

        /// <summary>256² RGBA: branching cracks — 26 rays from the centre
        /// bending with per-ray sine noise, thinning outward, plus three
        /// broken rings; faded towards the edge.</summary>
        public static Texture2D CrackTex
        {
            get
            {
                // Unity's bool conversion is false for a null or destroyed texture, so the mask is
                // rebuilt only in that case; otherwise the cached one is returned.
                if (crack) return crack;
                const int N = 256;
                var t = new Texture2D(N, N, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Clamp;
                // The cache is set before the pixels are filled. The texture is created with
                // mipmaps, which Apply(true) at the end regenerates.
                crack = t;
                var px = new Color[N * N];
                // A fixed seed gives the same ray layout every time the mask is rebuilt.
                var rnd = new System.Random(11);
                var rays = new List<float[]>();   // angle, len, phase
                for (int i = 0; i < 26; i++)
                    rays.Add(new[] { (float)(rnd.NextDouble() * Mathf.PI * 2), .15f + (float)rnd.NextDouble() * .8f, (float)rnd.NextDouble() * 10f });
                for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Maps pixels to roughly [-1,1], so rr is 0 at the centre, 1 at the edge
                    // midpoints and about 1.41 at the corners.
                    float u = (x - 128f) / 128f, v = (y - 128f) / 128f;
                    float rr = Mathf.Sqrt(u * u + v * v);
                    float ang = Mathf.Atan2(v, u);
                    float g = 0;
                    foreach (var r in rays)
                    {
                        // A ray only covers radii up to its own reach.
                        if (rr > r[1]) continue;
                        // Angular distance to the ray's wobbling angle (±4° sine), converted to
                        // radians and multiplied by rr, gives an approximate perpendicular
                        // distance in normalised units.
                        float d = Mathf.DeltaAngle(ang * Mathf.Rad2Deg, r[0] * Mathf.Rad2Deg + Mathf.Sin(rr * 23f + r[2]) * 4f) * Mathf.Deg2Rad * rr;
                        // The half-width is 0.016 at the centre and narrows to 0.006 at the ray's
                        // tip.
                        float width = .006f + .010f * (1f - rr / r[1]);   // wider near centre
                        // Intensity falls linearly to zero at one half-width from the ray; the
                        // strongest ray wins.
                        g = Mathf.Max(g, Mathf.Clamp01(1f - Mathf.Abs(d) / width));
                    }
                    // branches — three broken concentric rings
                    foreach (float ring in new[] { .34f, .58f, .82f })
                    {
                        // The ring radius wobbles by ±0.012 around the angle.
                        float wob = Mathf.Sin(ang * 17f + ring * 9f) * .012f;
                        float dr = Mathf.Abs(rr - ring - wob);
                        // Only arcs where this sine is above -0.2 are drawn, which breaks each
                        // ring into segments.
                        if (Mathf.Sin(ang * 5f + ring * 31f) > -.2f)
                            g = Mathf.Max(g, Mathf.Clamp01(1f - dr / .008f));
                    }
                    // Edge fade: full out to rr≈0.83, zero at rr≥1. For example, rr=0.9 gives
                    // (0.1·6)=0.6, and the corners are always clear.
                    g *= Mathf.Clamp01((1f - rr) * 6f);
                    // Dark brown pixels; the mask lives in alpha, capped at 0.9.
                    px[y * N + x] = new Color(.05f, .04f, .035f, g * .9f);
                }
                t.SetPixels(px); t.Apply(true); return t;
            }
        }

        /// <summary>128² RGBA: central pit with soft rim ring, noise edge.</summary>
        public static Texture2D CraterTex
        {
            get
            {
                if (crater) return crater;
                const int N = 128;
                var t = new Texture2D(N, N, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Clamp;
                crater = t;
                var px = new Color[N * N];
                for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    // Same mapping as the crack mask, but over 128 pixels.
                    float u = (x - 64f) / 64f, v = (y - 64f) / 64f;
                    float rr = Mathf.Sqrt(u * u + v * v);
                    float pit = Mathf.Clamp01(1f - rr);
                    // The power of 0.6 lifts the pit (rr=0.5 gives 0.5^0.6≈0.66), and past rr=0.92
                    // it is also ramped to zero at rr=1.
                    pit = Mathf.Pow(pit, .6f) * (rr < .92f ? 1f : Mathf.Clamp01((1f - rr) / .08f));
                    // A Gaussian rim centred at rr=0.8, width 0.07, with a peak of 0.35.
                    float ring = Mathf.Exp(-Mathf.Pow((rr - .80f) / .07f, 2f)) * .35f;
                    // Alpha adds the pit at 70% to the rim; the rim also darkens red slightly.
                    px[y * N + x] = new Color(.12f - ring * .1f, .10f, .09f, Mathf.Clamp01(pit * .7f + ring));
                }
                crater.SetPixels(px);
                crater.Apply(true);
                return crater;
            }
        }

        /// <summary>Vertex-snapped decal: a grid over the square of the given
        /// radius, each vertex snapped down onto the world, quads dropped
        /// where the neighbouring relief is too steep or a vertex was
        /// rejected; the mesh follows the ground and never floats.</summary>
        public static GameObject GroundDecal(Vector3 centre, float radius, Material mat,
                                             int grid, float lift)
        {
            var go = new GameObject("PainGroundDecal");
            var pos = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Lays out (grid+1)² vertices row by row, with j as the row along z and i as the
            // column along x.
            for (int j = 0; j <= grid; j++)
                for (int i = 0; i <= grid; i++)
                {
                    // u and v run from 0 to 1 and double as UVs.
                    float u = i / (float)grid, v = j / (float)grid;
                    // Covers centre ± radius on x and z, at the centre's height.
                    var w = centre + new Vector3((u - .5f) * 2f * radius, 0f, (v - .5f) * 2f * radius);
                    // w is the exact local xz; snap along world Y
                    bool hit = Physics.Raycast(w + Vector3.up * (radius * .5f + 10f),
                                               Vector3.down, out var rh, radius + 40f,
                                               LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                    // with NoOverhang, a hit on a steep face or on a surface
                    // with more world below it is rejected — drop the vertex
                    // instead of snapping to it
                    bool rejected = hit && CrackMesh.NoOverhang && (rh.normal.y < .6f
                        || Physics.Raycast(rh.point + Vector3.down * .3f, Vector3.down, 40f,
                                           LayerIndex.world.mask, QueryTriggerInteraction.Ignore));
                    // A hit is lifted off the surface along its normal by lift; a miss keeps the
                    // centre's height.
                    w = hit ? rh.point + rh.normal * lift : w;
                    if (rejected) w.y += 1000f;    // marker: drop this vertex
                    // Vertices are stored relative to centre because the object is later placed at
                    // centre.
                    pos.Add(w - centre);          // local vertex
                    uvs.Add(new Vector2(u, v));
                }
            float cell = 2f * radius / grid;
            // Maximum height spread allowed inside one cell. For radius 20 and grid 10: cell=4, so
            // edgeMax=max(1.2, 2.8)=2.8.
            float edgeMax = Mathf.Max(1.2f, cell * .7f);
            for (int j = 0; j < grid; j++)
                for (int i = 0; i < grid; i++)
                {
                    // Index of the cell's first corner; a+1 is its x neighbour and a+grid+1 /
                    // a+grid+2 are the next row.
                    int a = j * (grid + 1) + i;
                    float a0 = pos[a].y, a1 = pos[a + 1].y, a2 = pos[a + grid + 1].y, a3 = pos[a + grid + 2].y;
                    // Drops cells spanning a steep step, including any cell that mixes a marked
                    // vertex (about +1000) with normal ones.
                    if (Mathf.Max(Mathf.Max(a0, a1), Mathf.Max(a2, a3)) -
                        Mathf.Min(Mathf.Min(a0, a1), Mathf.Min(a2, a3)) > edgeMax) continue;   // relief step
                    // A cell whose corners are all marked has no spread, so this height limit
                    // (max(6, 0.12·radius) from centre height) drops it.
                    if (Mathf.Max(Mathf.Max(Mathf.Abs(a0), Mathf.Abs(a1)), Mathf.Max(Mathf.Abs(a2), Mathf.Abs(a3))) >
                        Mathf.Max(6f, radius * .12f)) continue;  // marker drop
                    // Two triangles per kept cell, sharing the a+1 / a+grid+1 diagonal; vertices
                    // of dropped cells stay in the buffer but are not drawn.
                    tris.AddRange(new[] { a, a + grid + 1, a + 1, a + 1, a + grid + 1, a + grid + 2 });
                }
            var mesh = new Mesh();
            mesh.SetVertices(pos);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            go.transform.position = centre;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            return go;
        }
    }

    // =========================================================================
    // CataDomeFx — the expanding dome
    // =========================================================================
    public sealed class CataDomeFx : FxBase
    {
        /// <summary>
        /// Shared particle pool, created on first use of BigDust.
        /// </summary>
        static ParticleSystem bigDust;
        /// <summary>
        /// Number of rocks placed around the rim in the big variant.
        /// </summary>
        public static int RimRocks = 22;
        /// <summary>
        /// Vertical scale of the dome and skin in the big variant; the camera-inside test also
        /// divides by it.
        /// </summary>
        public static float DomeFlat = .5f;    // ground-hemisphere flattening
        /// <summary>
        /// Multiplier on the lifetime of the rim-burst dust.
        /// </summary>
        public static float DustLife = .6f;

        /// <summary>
        /// R is the full radius and T the expansion time; nextDust and nextRock are Time.time
        /// thresholds for the emitters.
        /// </summary>
        float R, T, nextDust, nextRock;
        bool big;   // catastrophe vs small blast (≤30 m)
        /// <summary>
        /// Begin always sets wallOff, so LateUpdate disables both bands; wallOffChib follows the
        /// lens-only flag and hides the skin.
        /// </summary>
        bool wallOff, wallOffChib;
        GameObject dome, skin, ringGo, crater, cracksDecal, cracks2;
        Material skinM, ringM, craterM, cracksM, cracks2M, wallM, wallM2;
        Transform wall, wall2;
        CrackMesh.Cracks cracks;

        public static ParticleSystem BigDust
        {
            get
            {
                // A pool of 2000 particles, built once; its colour gradient fades alpha in by 12%
                // of life and back to zero at the end.
                if (!bigDust) bigDust = Fx.Pool("PainCataBigDust", PainFx.DustMat, 2000, -.05f, .9f,
                    AnimationCurve.EaseInOut(0f, .55f, 1f, 1.5f),
                    Fx.Grad(0f, new Color(.56f, .54f, .5f, 0f), .12f, new Color(.56f, .54f, .5f, .72f),
                            .55f, new Color(.55f, .53f, .5f, .42f), 1f, new Color(.55f, .53f, .5f, 0f)));
                return bigDust;
            }
        }

        protected override void Begin()
        {
            // R is at least 8. Big needs R>30 and genericFloat exactly 0: scale 40 gives big,
            // scale 20 gives small with R=20, and genericFloat 1 is never big.
            R = Mathf.Max(8f, data.scale); big = R > 30f && data.genericFloat == 0f;   // 1 = lens only
            // Big lasts 13 s and expands over the tuned time; small lasts 9 s and expands over 1.1
            // s.
            life = big ? 13f : 9f; T = big ? Tuning.CataExpand.Value : 1.1f;

            // dome: distortion sphere, edge material when the warp is absent
            var distort = PainFx.Distort;
            bool shock = data.genericFloat == 1f;   // lens-only variant
            // When Distort is missing, EdgeMat is used instead.
            dome = PainFx.MeshObj(transform, PainFx.Sphere, distort ? distort : PainFx.EdgeMat, "dome");
            skinM = Fx.Additive(PainFx.EdgeTex);
            skin  = PainFx.MeshObj(transform, PainFx.Sphere, skinM, "skin");
            // expanding ring at the foot of the front
            ringM = Fx.Additive(DustWall.RingTex);
            ringGo = PainFx.MeshObj(transform, DustWall.Ring, ringM, "ring");
            // alpha-blended soft dust bands (kept off)
            wallOff = true; wallOffChib = shock;
            wallM = Fx.Soft3D(Fx.AlphaTex(DustWall.Tex), .5f, 3008, false);
            wallM.SetColor("_TintColor", new Color(.5f, .43f, .35f, 0));
            wall = PainFx.MeshObj(transform, DustWall.Band, wallM, "wall").transform;
            wallM2 = Fx.Soft3D(Fx.AlphaTex(DustWall.Tex), .5f, 3007, false);
            wallM2.SetColor("_TintColor", new Color(.44f, .38f, .31f, 0));
            wall2 = PainFx.MeshObj(transform, DustWall.Band, wallM2, "wall2").transform;

            craterM = Fx.AlphaTex(CataFx.CraterTex);
            // Queue 2989 puts the crater below the crack layers (2991, 2992).
            craterM.renderQueue = 2989;
            if (!shock)
            {
                // The crater covers half (big) or 0.6 (small) of R. Its lift of 0.06 sits under
                // the crack layers' 0.1 and 0.12.
                crater = CataFx.GroundDecal(data.origin, R * (big ? .5f : .6f), craterM,
                                            big ? 14 : 10, .06f);
                // worldPositionStays keeps the decal at the epicentre under the effect's
                // transform.
                crater.transform.SetParent(transform, true);
            }

            // crack network: ground-snapped grid decal, fading in with the front
            if (!shock) try
            {
                // Uses CrackTex.Tex, not the CrackTex property of CataFx. An exception here is
                // logged, and Begin carries on with the remaining parts.
                cracksM = Fx.AlphaTex(CrackTex.Tex);
                cracksM.renderQueue = 2991;   // above the crater
                cracksDecal = CataFx.GroundDecal(data.origin, R * (big ? .95f : .9f), cracksM,
                                                 big ? 24 : 14, .1f);
                cracksDecal.transform.SetParent(transform, true);
                // The decal is built on world axes, so the parent's rotation is cancelled.
                cracksDecal.transform.rotation = Quaternion.identity;  // mesh is world-axis already
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("PAIN_CATA cracks " + e.Message); }

            // second crack layer at half scale, its UVs rotated 37°
            if (!shock && big) try
            {
                cracks2M = Fx.AlphaTex(CrackTex.Tex);
                cracks2M.renderQueue = 2992;   // above the first crack layer
                cracks2 = CataFx.GroundDecal(data.origin, R * .5f, cracks2M, 18, .12f);
                cracks2.transform.SetParent(transform, true);
                // Rotates every UV by 37° about (0.5, 0.5), so this layer's pattern does not line
                // up with the first. Corner UVs fall outside 0..1.
                var cm = cracks2.GetComponent<MeshFilter>().sharedMesh;
                var uvs = cm.uv;
                var q = Quaternion.Euler(0, 0, 37);
                for (int i = 0; i < uvs.Length; i++)
                {
                    var p = q * (Vector3)(uvs[i] - new Vector2(.5f, .5f));
                    uvs[i] = new Vector2(p.x, p.y) + new Vector2(.5f, .5f);
                }
                cm.uv = uvs;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("PAIN_CATA cracks2 " + e.Message); }

            // rim rocks: jittered angles around the rim, snapped to ground
            if (!shock && big)
                for (int i = 0; i < RimRocks; i++)
                {
                    // Angles are spaced evenly (22 by default), each jittered by ±0.08 rad.
                    float a = (float)i / RimRocks * Mathf.PI * 2f + Random.Range(-.08f, .08f);
                    var out_ = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    // Each rock is placed at 0.44–0.52 R, found by probing down from 12 m above,
                    // then raised 0.6 m.
                    RockKit.Throw(Combat.Ground(data.origin + out_ * R * Random.Range(.44f, .52f) + Vector3.up * 12f, 40f) + Vector3.up * .6f,
                                  out_ * Random.Range(1f, 3f) + Vector3.up * Random.Range(2f, 5f),
                                  Random.Range(1.6f, 3.4f), Random.Range(9f, 11f));
                }

            var wave = new Wave { amplitude = big ? 9f : 3f, frequency = 9f };
            // Shake reaches out to 4R: amplitude 9 for 2.6 s when big, 3 for 1 s otherwise.
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(data.origin, wave, big ? 2.6f : 1f, R * 4f, true);
            if (!shock)   // lens-only: no ground impact
                for (int i = 0; i < (big ? 10 : 6); i++)   // ground impact burst
                {
                    var outxz = UnityEngine.Random.insideUnitCircle.normalized;
                    // The start offset goes along (x, 1, y), so burst rocks start higher as well
                    // as farther out, up to 0.12 R.
                    RockKit.Throw(data.origin + new Vector3(outxz.x, 1f, outxz.y) * UnityEngine.Random.Range(1f, R * .12f),
                        new Vector3(outxz.x, 0f, outxz.y) * UnityEngine.Random.Range(12f, 30f) + Vector3.up * UnityEngine.Random.Range(14f, 30f),
                        UnityEngine.Random.Range(1f, big ? 3f : 1.2f), UnityEngine.Random.Range(3.5f, 5f));
                }

            RoR2.Util.PlaySound(big ? "Play_Pain_S_CataRelease" : "Play_Pain_S_Shinra3", gameObject);
            if (big) RoR2.Util.PlaySound("Play_Pain_S_ChibakuCrush", gameObject);
        }

        void LateUpdate()
        {
            float age = Age;
            // w is normalised time: 0 at spawn, 1 once the front has stopped.
            float w = Mathf.Clamp01(age / T);
            // big: the eased catastrophe front; small: cubic ease-out
            float f = big ? Catastrophe.Front01(age, T) : 1f - (1 - w) * (1 - w) * (1 - w);
            float R2 = R * f;
            // decals fade out between life−6 s and life−2 s
            float wallFade = Mathf.Clamp01((life - 2f - Age) / 4f);
            bool hideDome = false;
            // The second crack layer reaches full strength (0.9) once the front passes 0.3 R.
            if (cracks2M != null) cracks2M.SetColor("_TintColor", new Color(1,1,1,
                Mathf.Clamp01(R2 / (R * .3f)) * wallFade * .9f));

            // dome parts hide while the camera is inside the flattened hemisphere
            Camera cam = Camera.main;
            if (cam != null && big && R2 > 1f)
            {
                var dv = cam.transform.position - data.origin;
                // Dividing the height by DomeFlat tests against the flattened ellipsoid. With 0.5,
                // a camera 10 m above the origin counts as 20 m away; the 3% margin hides the dome
                // slightly early.
                dv.y /= DomeFlat;   // camera inside the flattened hemisphere
                hideDome = dv.magnitude < R2 * 1.03f;
            }
            // The minimum 0.01 avoids a zero scale at spawn. The dome disappears 0.15 s after the
            // front stops, or while the camera is inside.
            if (dome) { dome.transform.localScale = new Vector3(1, big ? DomeFlat : 1f, 1) * Mathf.Max(.01f, R2 * 2); dome.SetActive(age < T + .15f && !hideDome); }
            if (skin) {
                skin.SetActive(!wallOffChib);
                if (!wallOffChib) skin.transform.localScale = new Vector3(1, big ? DomeFlat : 1f, 1) * Mathf.Max(.01f, R2 * 2.02f);
                // Skin alpha is 0.12 (big) or 0.26 (small), dropping to 20% of that at w=1.
                skinM.SetColor("_TintColor", new Color(.92f, .92f, .96f, (big ? .12f : .26f) * (1 - w * .8f)));
                skin.SetActive(!wallOffChib && age < T + .15f && !hideDome); }

            // expanding ring rides the front, fading as it expands
            if (ringGo) { ringGo.transform.position = data.origin + Vector3.up * .6f;
                // Only x and z follow the front; ring alpha goes from 0.85 to 0 as w reaches 1.
                ringGo.transform.localScale = new Vector3(R2, 1, R2);
                ringM.SetColor("_TintColor", new Color(1, .97f, .9f, .85f * (1 - w)));
                ringGo.SetActive(age < T + .1f); }

            // wall height sinks after the front has stopped
            float h = big
                ? Mathf.Lerp(24f, 7f, Mathf.Clamp01((age - T) / 5f))
                : Mathf.Lerp(8f, 2f, Mathf.Clamp01((age - T) / 3f));
            // Band alpha: ramps in over 0.2 s, holds 0.95 while expanding, then goes from 0.85 to
            // 0 over 6 s after T.
            float fade = Mathf.Clamp01(age / .2f) *
                         (w < 1f ? .95f : Mathf.Clamp01(1f - (age - T) / 6f) * .85f);
            // both walls are kept off
            if (wallOff)
            {
                if (wall)  wall.gameObject.SetActive(false);
                if (wall2) wall2.gameObject.SetActive(false);
            }
            else if (wall)
            {
                wall.position = data.origin + Vector3.down * 3f;
                wall.localScale = new Vector3(Mathf.Max(.5f, R2 * 1.02f), h, Mathf.Max(.5f, R2 * 1.02f));
                wallM.SetTextureOffset("_MainTex", new Vector2(age * .05f, -age * .12f));
                wallM.SetColor("_TintColor", new Color(.5f, .43f, .35f, fade));
            }
            if (!wallOff && wall2)
            {
                wall2.position = data.origin + Vector3.down * 3f;
                float r2 = Mathf.Max(.5f, R2 * .9f);
                wall2.localScale = new Vector3(r2, h * .8f, r2);
                wallM2.SetTextureOffset("_MainTex", new Vector2(-age * .04f, -age * .09f));
                wallM2.SetColor("_TintColor", new Color(.44f, .38f, .31f, fade * .85f));
            }

            // crack decal fades in with the front
            if (cracksM != null) cracksM.SetColor("_TintColor", new Color(1, 1, 1,
                Mathf.Clamp01(R2 / (R * .6f)) * wallFade));
            // crater decal fades in over 0.5 s
            if (craterM != null) craterM.SetColor("_TintColor", new Color(1, 1, 1,
                Mathf.Clamp01(age / .5f) * wallFade * .95f));

            // rocks tossed off the moving front
            if (w < 1f && big && Time.time >= nextRock)
            {
                // At most one rock per frame, every 0.018 s or more: about 55 per second at high
                // frame rates, fewer at low ones.
                nextRock = Time.time + .018f;
                float a = Random.Range(0f, 6.2831855f);
                var out_ = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                // Rocks start on the ground under the current front, found by probing down from 8
                // m above.
                RockKit.Throw(Combat.Ground(data.origin + out_ * R2 + Vector3.up * 8f, 30f) + Vector3.up * .8f,
                    out_ * Random.Range(10f, 24f) + Vector3.up * Random.Range(9f, 18f),
                    Random.Range(.8f, 2.6f), Random.Range(3f, 4.5f));
            }

            // dust along the front, then scattered over the field
            if (Time.time >= nextDust)
            {
                nextDust = Time.time + .04f;
                // Dust per tick: 6 (big) or 5 (small) while expanding; then 3 until T+2.5 s (big)
                // or 8 s of age (small); then none.
                int per = w < 1f ? (big ? 6 : 5) : (age < (big ? T + 2.5f : 8f) ? 3 : 0);
                // Until 15% past T, each 0.04 s tick also throws 15 large puffs from the front,
                // 3–12 m above the ground.
                if (big && age < T * 1.15f)   // rim burst each tick until 15% past T
                    for (int i = 0; i < 15; i++)
                    {
                        float a = Random.Range(0f, 6.2831855f);
                        var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                        Vector3 rp = Combat.Ground(data.origin + d * R2 + Vector3.up * 10f, 30f);
                        Fx.One(BigDust, rp + Vector3.up * Random.Range(3f, 12f), d * Random.Range(8f, 18f) + Vector3.up * Random.Range(2f, 7f),
                               Random.Range(18f, 30f), Random.Range(4f, 6.5f) * DustLife, .3f);
                    }
                for (int i = 0; i < per; i++)
                {
                    float a = Random.Range(0f, 6.2831855f);
                    var d = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                    // While expanding, dust sits on the front; afterwards it is scattered between
                    // 0.15 R and R.
                    float rr = w < 1f ? R2 : Random.Range(.15f, 1f) * R;
                    PainFx.GroundDust(data.origin + d * rr, d, w < 1f ? (big ? 11f : 5f) : 7f, 1,
                                      w < 1f ? 24f : 2f);
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    public sealed class CataBuildFx : FxBase
    {
        GameObject lens, fall;
        float R;                                   // the coming front's radius
        bool hasFrom;
        float fallAcc, debrisAcc;

        protected override void Begin()
        {
            // Radius is at least 10; the charge effect lives 0.8 s.
            R = Mathf.Max(10f, data.scale);
            life = .8f;
            var distort = PainFx.Distort;
            // a lens shrinks over 0.55 s while a second lens falls from the
            // cast point to the target
            if (distort) lens = PainFx.MeshObj(transform, PainFx.Sphere, distort, "lens");
            // 25 is 5², so the falling lens appears only when the cast point is more than 5 m from
            // the target.
            hasFrom = (data.start - data.origin).sqrMagnitude > 25f;
            if (distort && hasFrom)
            {
                // Created without a parent, then attached with its world position kept.
                fall = PainFx.MeshObj(null, PainFx.Sphere, distort, "descent");
                fall.transform.SetParent(transform, true);
            }
        }

        void LateUpdate()
        {
            float u = Mathf.Clamp01(Age / .55f);
            // The lens shrinks from 0.5 R to 0.2 R over 0.55 s; with R=20, from 10 to 4.
            if (lens) lens.transform.localScale = Vector3.one * Mathf.Max(.01f, R * .5f * (1f - u * .6f));
            if (fall)
            {
                // Squaring the progress makes the descent speed up, arriving at 0.48 s.
                float v = Mathf.Clamp01(Age / .48f); v *= v;   // gravity acceleration
                Vector3 p = Vector3.Lerp(data.start, data.origin, v);
                fall.transform.position = p;
                // Flattened to 45% height, it grows from 6 to 0.55 R as it lands.
                fall.transform.localScale = new Vector3(1, .45f, 1) * Mathf.Lerp(6f, R * .55f, v);
                fall.SetActive(Age < .5f);
                // The accumulator emits 60 particles per second whatever the frame rate, carrying
                // the fraction to the next frame.
                fallAcc += Time.deltaTime * 60f;
                while (fallAcc >= 1f) { fallAcc -= 1f;
                    Fx.One(PressureFront.Torrent, p + Random.insideUnitSphere * Mathf.Lerp(3f, 12f, v),
                           Vector3.down * Random.Range(25f, 45f), Random.Range(1.5f, 3.5f), .45f, 0f); }
            }
            // ground debris rising across the area
            debrisAcc += Time.deltaTime * 110f;
            while (debrisAcc >= 1f) { debrisAcc -= 1f;
                var d = Random.insideUnitCircle * R * .8f;
                Fx.One(PressureFront.Torrent, data.origin + new Vector3(d.x, .5f, d.y),
                       Vector3.up * Random.Range(3f, 9f), Random.Range(2f, 5f), 1.2f, 1f); }
        }
    }
}
