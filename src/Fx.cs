using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;
using R2API;

namespace PainMod
{
    public static class Fx
    {
        /// <summary>
        /// These are null until Prepare runs.
        /// </summary>
        public static GameObject Hit, SlamImpact, Smoke, CastFlash;

        static Material glow, additive, alpha;
        static Texture2D soft, ring;
        static Material rocks, smoke;
        static Texture2D cloud;
        static Material dustMat;
        static Mesh quadMesh;
        static Mesh[] chunkMeshes;
        static Material chunkMat, emberChunk, emberRock;

        // Hopoo's FX/Cloud Remap set up as a plain particle material: depth write off, no culling,
        // DISABLEREMAP so _AlphaBias/_Boost pass straight through. The additive variant drops DstBlend to One.
        public static Material Transparent(bool add)
        {
            // 3000 is Unity's Transparent queue, drawn after opaque geometry.
            var m = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")) { renderQueue = 3000 };
            m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", add ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            m.SetInt("_Cull", (int)CullMode.Off);
            m.SetFloat("_AlphaBoost", 1f); m.SetFloat("_AlphaBias", 0f);
            // InvFade starts at 0 here; Soft3D sets the real value.
            m.SetFloat("_Boost", 1f); m.SetFloat("_InvFade", 0f);
            m.EnableKeyword("DISABLEREMAP");
            // Cloud sampling is switched off; the cloud slots still get white textures and both tints start white.
            m.DisableKeyword("USE_CLOUDS"); m.DisableKeyword("CALCTEXTUREALPHA");
            m.SetTexture("_Cloud1Tex", Texture2D.whiteTexture); m.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            m.SetColor("_Color", Color.white); m.SetColor("_TintColor", Color.white);
            return m;
        }

        // A soft round magnitude mask: white centre, falling to black at the rim.
        public static Texture2D Soft { get { return soft ? soft : (soft = Radial(64, r => Mathf.Pow(Mathf.Clamp01(1f - r * r), 2f))); } }

        // A thin ring near the rim, zero outside the circle.
        public static Texture2D Ring { get { return ring ? ring :
            (ring = Radial(128, r => Mathf.Clamp01(1f - Mathf.Abs(r - 0.82f) / 0.14f) * (r < 1f ? 1f : 0f))); } }
        static Texture2D Radial(int n, Func<float, float> f)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            // This is the centre in pixel coordinates (31.5 for n = 64), so r is 0 at the centre
            // and 1 at the inscribed circle; corners reach about 1.41.
            float c = (n - 1) * 0.5f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float r = Vector2.Distance(new Vector2(x, y), new Vector2(c, c)) / c;
                    px[y * n + x] = new Color(1f, 1f, 1f, f(r));
                }
            // Clamp stops bilinear sampling from bleeding the opposite edge into the rim.
            t.SetPixels(px); t.Apply(); t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        // Energy: additive soft glow.
        public static Material Glow
        {
            get { if (!glow) { glow = Transparent(true); glow.mainTexture = Soft; } return glow; }
        }
        // Stone: alpha-blended rock texture, falling back to the soft mask.
        public static Material Rocks
        {
            get
            {
                if (!rocks)
                {
                    rocks = Transparent(false);
                    var t = Media.Texture("rock.png"); rocks.mainTexture = t ? t : Soft;
                }
                return rocks;
            }
        }
        // Smoke / dust: a soft cloud silhouette eaten from the inside by low-frequency noise.
        public static Texture2D Cloud { get { return cloud ? cloud : (cloud = MakeCloud()); } }

        static Texture2D MakeCloud()
        {
            const int n = 64; var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            // The seed is fixed, so the cloud is identical every run.
            var rnd = new System.Random(7);
            // Low-frequency noise: 9x9 lattice bilinearly upsampled.
            var lat = new float[9, 9];
            for (int y = 0; y < 9; y++) for (int x = 0; x < 9; x++) lat[y, x] = (float)rnd.NextDouble();
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float fx = x / (float)(n - 1) * 8f, fy = y / (float)(n - 1) * 8f;
                    // At the last pixel fx is 8; clamping the cell to 7 gives tx = 1 and keeps ix
                    // + 1 inside the 9-wide lattice.
                    int ix = Mathf.Min(7, (int)fx), iy = Mathf.Min(7, (int)fy);
                    float tx = Mathf.SmoothStep(0, 1, fx - ix), ty = Mathf.SmoothStep(0, 1, fy - iy);
                    float nv = Mathf.Lerp(Mathf.Lerp(lat[ix, iy], lat[ix + 1, iy], tx),
                                          Mathf.Lerp(lat[ix, iy + 1], lat[ix + 1, iy + 1], tx), ty);
                    float d = Vector2.Distance(new Vector2(x, y), new Vector2((n - 1) / 2f, (n - 1) / 2f)) / ((n - 1) / 2f);
                    // Alpha falls with distance and is eaten where noise is high. With nv = 0.5,
                    // the centre gives 1.325, clamped to 1, and d = 0.5 gives 0.525, which squares
                    // to about 0.28; the rim is always 0.
                    float a = Mathf.Clamp01((1f - d) * 1.6f - nv * 0.55f);
                    // A faint value wobble so repeated puffs don't look identical.
                    float v = 0.82f + 0.18f * (1f - nv);
                    px[y * n + x] = new Color(v, v, v, a * a);
                }
            t.SetPixels(px); t.Apply(); t.wrapMode = TextureWrapMode.Clamp;
            return t;
        }

        public static Material DustMat { get
            {
                if (!dustMat)
                {
                    var d = Media.Texture("dust.png");
                    // Without dust.png this is the very same instance as SmokeMat, so changing one
                    // changes the other.
                    dustMat = d ? AlphaTex(d) : SmokeMat;
                }
                return dustMat;
            } }
        // Smoke: its own material carrying the cloud texture.
        public static Material SmokeMat { get { if (!smoke) { smoke = Transparent(false); smoke.mainTexture = Cloud; } return smoke; } }
        // Flat alpha material for flares / marks where you don't want even additive.
        public static Material AlphaSoft { get { if (!alpha) { alpha = Transparent(false); alpha.mainTexture = Soft; } return alpha; } }

        public static Material Additive(Texture tex)
        {
            var m = Transparent(true);
            // Each call builds a new material, so callers that fire often should keep the result.
            m.mainTexture = tex ? tex : Soft;
            return m;
        }
        // Alpha-blended version of the same thing.
        public static Material AlphaTex(Texture tex)
        {
            var m = Transparent(false);
            m.mainTexture = tex ? tex : Soft;
            return m;
        }

        // Turns a Hopoo material into a soft particle one: it fades where it meets other geometry
        // instead of being cut off. queue<=0 keeps whatever queue the material brought.
        public static Material Soft3D(Material m, float invFade, int queue = -1, bool vertexColor = true)
        {
            // This edits the given material in place and returns it; null comes back as null.
            if (!m) return m;
            if (queue > 0) m.renderQueue = queue;
            m.SetFloat("_InvFade", invFade);
            m.EnableKeyword("SOFTPARTICLES_ON");
            // vertexColor false leaves vertex colour and alpha out of the material.
            if (vertexColor) { m.EnableKeyword("VERTEXCOLOR"); m.EnableKeyword("VERTEXALPHA");
                if (m.HasProperty("_VertexColorOn")) m.SetFloat("_VertexColorOn", 1f);
                if (m.HasProperty("_VertexAlphaOn")) m.SetFloat("_VertexAlphaOn", 1f); }
            return m;
        }

        // Particle gradients live in sRGB gamma space, so mid colours wash out badly. Encode keys in
        // gamma so they stay saturated at render time.
        public static Color Enc(Color c) { return new Color(Mathf.LinearToGammaSpace(c.r), Mathf.LinearToGammaSpace(c.g), Mathf.LinearToGammaSpace(c.b), c.a); }

        public static Gradient Grad(params object[] keys)
        {
            // keys: (float time, Color c) pairs
            int n = keys.Length / 2;
            var cols = new GradientColorKey[n]; var alphas = new GradientAlphaKey[n];
            for (int i = 0; i < n; i++)
            {
                // Times must be boxed floats: an int literal such as 1 instead of 1f fails the
                // unboxing cast. An odd-length argument list drops its last entry, and each key's
                // alpha comes from its colour.
                float t = (float)keys[i * 2]; var c = Enc((Color)keys[i * 2 + 1]);
                cols[i] = new GradientColorKey(c, t); alphas[i] = new GradientAlphaKey(c.a, t);
            }
            var g = new Gradient(); g.SetKeys(cols, alphas); return g;
        }

        // A pooled particle system BOUND TO A GAMEOBJECT ONCE, then fed per hit with Emit().
        // No name lookup, no instantiate, no audio per hit.
        public static ParticleSystem Pool(string name, Material mat, int max, float gravity, float drag,
                                               AnimationCurve size, Gradient col)
        {
            var go = new GameObject(name);
            // The pool outlives scene loads; nothing here destroys it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var ps = go.AddComponent<ParticleSystem>();
            // It is cleared at creation so the pool holds nothing until the first Emit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var m = ps.main;
            m.loop = false; m.playOnAwake = false; m.maxParticles = max;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.gravityModifier = gravity; m.startSpeed = 0f; m.duration = 1f;

            // With emission and shape off, particles appear only through Emit, exactly at the
            // given position.
            var em = ps.emission; em.enabled = false;
            var sh = ps.shape; sh.enabled = false;

            if (drag > 0f)
            {
                var vl = ps.limitVelocityOverLifetime;
                // The huge limit means only drag slows particles; the speed cap never takes
                // effect.
                vl.enabled = true; vl.limit = 9999f; vl.dampen = 0f;
                vl.drag = drag; vl.multiplyDragByParticleSize = false; vl.multiplyDragByParticleVelocity = false;
            }

            var so = ps.sizeOverLifetime; so.enabled = true;
            // The curve is multiplied by 1, so each particle's startSize from Emit sets its scale.
            so.size = new ParticleSystem.MinMaxCurve(1f, size);
            var co = ps.colorOverLifetime; co.enabled = true; co.color = col;

            var pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = ShadowCastingMode.Off; pr.receiveShadows = false;
            pr.sortMode = ParticleSystemSortMode.Distance;
            return ps;
        }

        // Spawn exactly one particle. Per-particle random rotation and spin stop copies
        // of the same effect from marching in lockstep.
        public static void One(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, float spin = 0f)
        {
            if (!ps) return;
            // A spin of 0 gives an angular velocity of 0. The white start colour leaves
            // colorOverLifetime to set the look.
            var ep = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startSize = size, startLifetime = life,
                startColor = Color.white, rotation = UnityEngine.Random.Range(0f, 360f),
                angularVelocity = UnityEngine.Random.Range(-spin, spin),
            };
            ps.Emit(ep, 1);
        }

        public static void One(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, float spin, Color tint)
        {
            if (!ps) return;
            var ep = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startSize = size, startLifetime = life,
                startColor = tint, rotation = UnityEngine.Random.Range(0f, 360f),
                angularVelocity = UnityEngine.Random.Range(-spin, spin),
            };
            ps.Emit(ep, 1);
        }

        // Soft in/out fade: alpha 0 -> 1 -> 0 over the particle's life, so a puff never appears
        // fully solid with the hard edge of its square texture showing.
        public static ParticleSystem SoftFade(ParticleSystem ps, float inT = 0.15f)
        {
            if (!ps) return ps;
            // This replaces the whole colour gradient, including any colour keys set by Pool. With
            // the default inT, alpha reaches 1 at 15% of life, 0.55 at 60% and 0 at the end.
            var co = ps.colorOverLifetime; co.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inT), new GradientAlphaKey(0.55f, 0.6f), new GradientAlphaKey(0f, 1f) });
            co.color = g;
            return ps;
        }

        // A child particle system under the given parent, with no continuous emission: callers burst it.
        public static ParticleSystem Particles(Transform parent, Material mat, Color color, float size, float life, float speed, int max = 60)
        {
            var go = new GameObject("Particles");
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false; main.duration = 1f; main.playOnAwake = false;
            // Each particle draws its life from 60-100%, size from 50-100% and speed from 40-100%
            // of the given values; a life of 1 gives 0.6 to 1 seconds.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startColor = color;
            // In world space, emitted particles stay put when the parent moves.
            main.maxParticles = max; main.simulationSpace = ParticleSystemSimulationSpace.World;

            // With a rate of zero, nothing spawns until a caller calls Emit.
            var em = ps.emission; em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.2f;

            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                      new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f) });
            col.color = g;
            var sz = ps.sizeOverLifetime; sz.enabled = true;
            // Particles grow from 0.6x to 1.4x their start size over their life.
            sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
            return ps;
        }

        // A single quad child using the shared unit-quad mesh.
        public static GameObject Quad(Transform parent, Material mat, string name = "Quad")
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
            // Using sharedMaterial means no per-renderer copy is made.
            var r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return go;
        }

        // A shared unit-quad mesh (vertices -0.5..0.5 on the XY plane).
        public static Mesh QuadMesh { get
            {
                if (!quadMesh)
                {
                    quadMesh = new Mesh();
                    quadMesh.vertices = new[] { new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(-0.5f, 0.5f, 0) };
                    quadMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
                    // Both triangles wind clockwise as seen from -Z, so the front face looks
                    // toward -Z. Materials from Transparent have culling off and show both sides.
                    quadMesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                    quadMesh.RecalculateNormals();
                }
                return quadMesh;
            } }

        // ---------------------------------------------------------------- effects

        public static void Prepare()
        {
            // This must run before any of these four fields is passed to Emit or Local; until then
            // they are null and those calls return without spawning. Each run appends new defs to
            // Effects, so calling it twice registers duplicates under the same names.
            Hit = Make("PainHit", g => g.AddComponent<SparkFx>());
            SlamImpact = Make("PainSlamImpact", g => g.AddComponent<ShockwaveFx>());
            Smoke = Make("PainSmoke", g => g.AddComponent<SmokeFx>());
            CastFlash = Make("PainCastFlash", g => g.AddComponent<FlashFx>());
        }

        // Registers a custom effect prefab with normal priority.
        public static GameObject MakeEffect(string name, Action<GameObject> build) { return Make(name, build); }

        // For tells that must play even with VFX turned down.
        public static GameObject MakeSignal(string name, Action<GameObject> build) { return Make(name, build, always: true); }

        static GameObject Make(string name, Action<GameObject> build, bool always = false)
        {
            var go = new GameObject(name);
            // Transform scale stays 1: EffectData.scale rides in through each FxBase's data and multiplies
            // explicitly, so EffectComponent's own scaling path would only ever apply it twice.
            var ec = go.AddComponent<EffectComponent>(); ec.applyScale = false; ec.parentToReferencedTransform = false;
            // DoNotPool keeps each spawn a fresh instance rather than a reused one.
            var attrs = go.AddComponent<VFXAttributes>(); attrs.DoNotPool = true;
            if (always) attrs.vfxPriority = VFXAttributes.VFXPriority.Always;
            build(go);
            // The R2API clone is the prefab that gets registered. The scene object it was copied
            // from is destroyed at once, before any of its components reach Start.
            var proto = go.InstantiateClone(name, false);
            UnityEngine.Object.DestroyImmediate(go);
            Effects.Add(new EffectDef(proto)); return proto;
        }

        // genericFloat carries an effect-specific magnitude; color optionally overrides the effect's tint.
        public static void Emit(GameObject prefab, Vector3 origin, float scale, Vector3 start, float generic = 0f, Color? color = null)
        {
            if (!prefab) return;
            var d = new EffectData { origin = origin, start = start, scale = scale, genericFloat = generic };
            if (color.HasValue) d.color = color.Value;
            // Passing true sends the effect to other clients; Local passes false.
            EffectManager.SpawnEffect(prefab, d, true); // replicated to other clients
        }

        // Same as Emit, with a root object the effect can attach to.
        public static void EmitRoot(GameObject prefab, Vector3 origin, float scale, Vector3 start, float generic, GameObject root)
        {
            if (!prefab) return;
            var d = new EffectData { origin = origin, start = start, scale = scale, genericFloat = generic, rootObject = root };
            EffectManager.SpawnEffect(prefab, d, true);
        }

        // Local-only variant: the effect is spawned without being sent to other clients.
        public static void Local(GameObject prefab, Vector3 origin, float scale, Vector3 start, float generic = 0f, Color? color = null)
        {
            if (!prefab) return;
            var d = new EffectData { origin = origin, start = start, scale = scale, genericFloat = generic };
            if (color.HasValue) d.color = color.Value;
            EffectManager.SpawnEffect(prefab, d, false);
        }

        // A jagged chunk: a jittered cube, never the same silhouette twice.
        static Mesh Chunk(int seed)
        {
            var rnd = new System.Random(seed);
            var v = new Vector3[8];
            // Bits 0, 1 and 2 of i pick the x, y and z sign of the corner. Each corner is scaled
            // by 0.75 to 1.25 and nudged up to 0.2 per axis, so a coordinate can reach 0.5 * 1.25
            // + 0.2 = 0.825 from centre.
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f) * (0.75f + (float)rnd.NextDouble() * 0.5f) + new Vector3((float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f) * 0.4f;
            int[][] faces = new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } };
            var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
            // Each face gets its own four vertices so RecalculateNormals yields flat, faceted
            // shading instead of averaged normals. That gives 24 vertices and 12 triangles per
            // chunk.
            foreach (var f in faces) { int b = verts.Count; foreach (int i in f) verts.Add(v[i]);
                uvs.Add(new Vector2(0.3f, 0.3f)); uvs.Add(new Vector2(0.6f,0.3f)); uvs.Add(new Vector2(0.6f,0.6f)); uvs.Add(new Vector2(0.3f,0.6f));
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 }); }
            var m = new Mesh(); m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0); m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        public static Material EmberChunkMat
        {
            get
            {
                if (!emberChunk)
                {
                    emberChunk = AlphaTex(Soft);
                    emberChunk.SetColor("_TintColor", new Color(0.5f, 0.2f, 0.06f, 0.55f));
                }
                return emberChunk;
            }
        }
        public static Material EmberRockMat
        {
            get
            {
                if (!emberRock)
                {
                    EnsureChunks();
                    // This is built from chunkMat, which EnsureChunks must create first.
                    emberRock = new Material(chunkMat);
                    emberRock.color = new Color(0.95f, 0.45f, 0.2f);
                    // Emission is only set when the shader has _EmColor.
                    if (emberRock.HasProperty("_EmColor")) { emberRock.SetColor("_EmColor", new Color(0.9f,0.3f,0.06f)); emberRock.SetFloat("_EmPower", 0.5f); }
                }
                return emberRock; } }
        static void EnsureChunks()
        {
            if (chunkMeshes == null)
            {
                // Seeds 17, 48, 79 and 110 are fixed, so the four shapes match every run.
                var list = new List<Mesh>();
                // Four procedurally generated chunk variants.
                if (list.Count == 0) for (int k = 0; k < 4; k++) list.Add(Chunk(17 + k * 31));
                chunkMeshes = list.ToArray();
            }
            // chunkMat is a copy, so the colour change does not alter the material returned by
            // Rigs.Mat.
            if (!chunkMat)
            { chunkMat = new Material(Rigs.Mat("Pain_sandspike.png")); chunkMat.color = new Color(0.82f, 0.7f, 0.52f); }
        }

        // Flying rock chunks with a rigidbody and collider that shrink away on their own.
        // count/speed/sizeMul/lifeMul let each effect shape its own shower.
        public static void Debris(Vector3 at, float spread, int count, float speed, float sizeMul = 1f, float lifeMul = 1f, Material mat = null)
        {
            // Any failure is logged and swallowed; rocks spawned before it stay in the scene.
            try
            {
                EnsureChunks();
                for (int i = 0; i < count; i++)
                {
                    var go = new GameObject("PainRock") { layer = LayerIndex.debris.intVal };
                    var flat = UnityEngine.Random.insideUnitCircle;
                    // Start points fill a flat disc of radius spread, raised 0.35 above at.
                    go.transform.position = at + new Vector3(flat.x, 0f, flat.y) * spread + Vector3.up * 0.35f;
                    go.transform.rotation = UnityEngine.Random.rotation;
                    // Scale runs from 0.12 to 0.3 times sizeMul.
                    float s = UnityEngine.Random.Range(0.12f, 0.3f) * sizeMul; go.transform.localScale = Vector3.one * s;
                    // This cycles through the four meshes in order.
                    go.AddComponent<MeshFilter>().sharedMesh = chunkMeshes[i % chunkMeshes.Length];
                    var mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat ? mat : chunkMat;
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    go.AddComponent<BoxCollider>();
                    var rb = go.AddComponent<Rigidbody>(); rb.mass = 0.3f;
                    // Velocity is outward at 0.4-1 of the disc offset plus upward at 0.9-1.6, all
                    // times 0.6 * speed; a speed of 10 gives an upward component of 5.4 to 9.6.
                    rb.velocity = (new Vector3(flat.x, 0f, flat.y) * UnityEngine.Random.Range(0.4f, 1f) + Vector3.up * UnityEngine.Random.Range(0.9f, 1.6f)) * speed * 0.6f;
                    rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
                    // Lifetime runs from 0.9 to 1.3 seconds times lifeMul.
                    var sa = go.AddComponent<ShrinkAway>(); sa.life = UnityEngine.Random.Range(0.9f, 1.3f) * lifeMul;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("PAIN_DEBRIS " + e.Message); }
        }

        // The player's scene camera, so effects can fade as the camera reaches them.
        // Falls back to Camera.main when no camera rig has a scene camera.
        public static Camera Cam()
        {
            // The first rig with a scene camera wins. Camera.main can also be null, so callers
            // check the result.
            foreach (var crc in CameraRigController.readOnlyInstancesList)
                if (crc && crc.sceneCam) return crc.sceneCam;
            return Camera.main;
        }

        /// <summary>
        /// Make fills this list in call order.
        /// </summary>
        public static readonly List<EffectDef> Effects = new List<EffectDef>();
    }

    // A rock that shrinks away as it dies instead of popping.
    public sealed class ShrinkAway : UnityEngine.MonoBehaviour
    {
        public float life = 1f;
        float born; Vector3 s0;
        void Start() { born = UnityEngine.Time.time; s0 = transform.localScale; }
        void Update()
        {
            float t = (UnityEngine.Time.time - born) / life;
            // Hold full size and only collapse over the last 30%, and shrink rocks close to the camera.
            float k = t > 0.7f ? UnityEngine.Mathf.Clamp01((1f - t) / 0.3f) : 1f;
            var cam = Fx.Cam();
            // For the camera fade, 2 units away or closer gives 0, 6 or more gives 1, and 4 gives
            // 0.5.
            if (cam) k *= UnityEngine.Mathf.Clamp01((UnityEngine.Vector3.Distance(cam.transform.position, transform.position) - 2f) / 4f);
            transform.localScale = s0 * k;
            // The object is destroyed on the frame the lifetime ends, after the last scale update.
            if (t >= 1f) UnityEngine.Object.Destroy(gameObject);
        }
    }

    public abstract class FxBase : MonoBehaviour
    {
        protected EffectData data;
        protected float born;

        protected abstract void Begin();

        protected virtual void Start()
        {
            var ec = GetComponent<EffectComponent>();
            // effectData is null when the prefab is instantiated directly instead of through
            // EffectManager. In that case the fallback below places the effect where it stands, at
            // scale 1.
            data = ec ? ec.effectData : new EffectData { origin = transform.position, scale = 1f };
            born = Time.time;
            if (data == null) data = new EffectData { origin = transform.position, scale = 1f };
            transform.position = data.origin;
            // Begin runs before the destroy is scheduled, so a subclass that sets life inside
            // Begin gets that lifetime. Changing life after Start has no effect on when the object
            // goes.
            Begin();
            UnityEngine.Object.Destroy(gameObject, life + 0.2f);
        }

        protected float Age { get { return Time.time - born; } }
        /// <summary>
        /// With the default of 1, the object goes at 1.2 seconds.
        /// </summary>
        protected float life = 1f;
    }
}
