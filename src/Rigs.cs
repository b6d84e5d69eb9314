using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PainMod
{
    /// <summary>Converts extracted Pain models into a posable legacy-Animation rig with SkinnedMeshRenderers.</summary>
    public static class Rigs
    {
        public const string Family = "P1";

        /// <summary>Match look: below 0 the shader's own ramp is kept; >=0 is written to every material's _RampInfo.</summary>
        public static float Ramp = 1f;

        /// <summary>The shader's own _RampInfo, captured from the first material built (-9 until seen).</summary>
        public static float DefaultRamp = -9f;
        /// <summary>
        /// This starts at -1, so the first CheckRamp with any other Ramp value writes to all
        /// materials.
        /// </summary>
        private static float appliedRamp = -1f;

        /// <summary>Pain VFX tint multiplier: a warm off-white.</summary>
        public static Color Tint = new Color(1.0f, 0.9f, 0.82f);

        private static readonly Dictionary<Material, Material> cloneMats = new Dictionary<Material, Material>();

        /// <summary>Survivor tint for the brief paint-over flash: cool, pale.</summary>
        public static Color CloneTint = new Color(0.90f, 0.90f, 0.97f);

        /// <summary>Fresnel emission drawn when a survivor is painted over (0 = off, ~1 = subtle, ~3 = loud).</summary>
        public static float CloneRim = 1.4f;
        public static float CloneRimPower = 3.2f;
        private static Texture2D rimRamp;

        /// <summary>Cool edge drawn around the clone.</summary>
        public static Color RimColor = new Color(0.62f, 0.68f, 0.86f);

        /// <summary>Scale of the iris UVs about <see cref="IrisCentre"/> (1 = unchanged).</summary>
        public static float PupilScale = 0.9f;
        public static readonly Vector2 IrisCentre = new Vector2(0.5f, 0.5f);

        private static Texture2D RimRamp
        {
            get
            {
                // The ramp is built once, so changing RimColor later does not alter it.
                if (rimRamp) return rimRamp;
                Texture2D t = new Texture2D(64, 4, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                rimRamp = t;
                Color[] px = new Color[256];
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float f = x / 63f;
                        // Squaring the position keeps the inner rim dark. For example, halfway
                        // across (x 32) gives about 26% of RimColor.
                        px[y * 64 + x] = Color.Lerp(Color.black, RimColor, f * f);
                    }
                rimRamp.SetPixels(px);
                rimRamp.Apply();
                return rimRamp;
            }
        }

        // ---- materials ----

        private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public static Material Mat(string texture)
        {
            // A null texture shares the "" entry, so every untextured mesh uses one material.
            string key = texture ?? "";
            if (materials.TryGetValue(key, out Material m)) return m;

            m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            // Eye textures keep their own colours and a little more specular.
            bool eye = texture != null && texture.Contains("eye");
            m.color = eye ? Color.white : Tint;
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0);   // both sides
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", eye ? 0.20f : 0.06f);

            Texture2D t = Media.Texture(texture);
            if (t) m.mainTexture = t;

            // First material built holds the shader's default _RampInfo.
            if (DefaultRamp < -1f && m.HasProperty("_RampInfo"))
            {
                DefaultRamp = m.GetFloat("_RampInfo");
                Plugin.Log.LogInfo($"PAIN_LOOK shader default _RampInfo={DefaultRamp} using {Ramp}");
            }
            if (Ramp >= 0f && m.HasProperty("_RampInfo")) m.SetFloat("_RampInfo", Ramp);
            return materials[key] = m;
        }

        /// <summary>Re-push _RampInfo whenever Ramp changed - the knob is tunable at runtime and materials are shared across attacks.</summary>
        public static void CheckRamp()
        {
            if (Ramp == appliedRamp) return;
            appliedRamp = Ramp;
            // A negative Ramp falls back to the captured shader default, or to 0 if none was seen.
            float r = Ramp >= 0f ? Ramp : (DefaultRamp > -1f ? DefaultRamp : 0f);
            // Clone materials and Clay are not in these dictionaries and keep the ramp they were
            // built with.
            foreach (var kv in materials) if (kv.Value && kv.Value.HasProperty("_RampInfo")) kv.Value.SetFloat("_RampInfo", r);
            foreach (var kv in ditherMats) if (kv.Value && kv.Value.HasProperty("_RampInfo")) kv.Value.SetFloat("_RampInfo", r);
            Plugin.Log.LogInfo($"PAIN_LOOK _RampInfo={r}");
        }

        /// <summary>Re-tint every shared Pain VFX material. Call on skin changes.</summary>
        public static void ApplyTint(Color c)
        {
            Tint = c;
            foreach (var kv in materials)
                if (kv.Value && !kv.Key.Contains("eye")) kv.Value.color = c;
        }

        /// <summary>Transparent, emissive clone of a material - the "paint over" look.</summary>
        public static Material CloneMat(Material src)
        {
            if (!src) return src;
            // A clone bakes in CloneTint, CloneRim and CloneRimPower at creation, so later changes
            // reach only new clones. A destroyed cached clone is rebuilt.
            if (cloneMats.TryGetValue(src, out Material m) && m) return m;

            m = new Material(src);
            m.EnableKeyword("DITHER");
            if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 1f);
            if (m.HasProperty("_Fade")) m.SetFloat("_Fade", 1f);
            // Eye textures are left untinted.
            if (src.mainTexture == null || !src.mainTexture.name.Contains("eye"))
                m.color = new Color(src.color.r * CloneTint.r, src.color.g * CloneTint.g, src.color.b * CloneTint.b, 1f);
            if (CloneRim > 0f && m.HasProperty("_FresnelBoost"))
            {
                m.EnableKeyword("FRESNEL_EMISSION");
                if (m.HasProperty("_FEON")) m.SetFloat("_FEON", 1f);
                if (m.HasProperty("_FresnelRamp")) m.SetTexture("_FresnelRamp", RimRamp);
                if (m.HasProperty("_FresnelPower")) m.SetFloat("_FresnelPower", CloneRimPower);
                m.SetFloat("_FresnelBoost", CloneRim);
                if (m.HasProperty("_FresnelMask")) m.SetTexture("_FresnelMask", Texture2D.whiteTexture);
            }
            return cloneMats[src] = m;
        }

        /// <summary>
        /// Same-renderer dither of the body (no transparency sort flicker): the shader's DITHER
        /// path clips fragments below a threshold that tracks _Fade, so animating _Fade dissolves
        /// the mesh in place. Cached per source material so shared materials stay untouched.
        /// </summary>
        public static Material DitherMat(Material src)
        {
            // A material that is already a dither copy comes back unchanged, so it is never cloned
            // twice.
            if (!src || ditherSet.Contains(src)) return src;
            if (ditherMats.TryGetValue(src, out Material m) && m) return m;
            m = new Material(src);
            m.EnableKeyword("DITHER");
            if (m.HasProperty("_DitherOn")) m.SetFloat("_DitherOn", 1f);
            if (m.HasProperty("_Fade")) m.SetFloat("_Fade", 1f);
            ditherSet.Add(m);
            return ditherMats[src] = m;
        }
        private static readonly Dictionary<Material, Material> ditherMats = new Dictionary<Material, Material>();
        // Dither substitutes must not get re-cloned: the clean source stays the key.
        private static readonly HashSet<Material> ditherSet = new HashSet<Material>();

        // ---- runtime outfit swap ----

        /// <summary>Model names of the alternate costumes, one per slot. Skin0 stays the original.</summary>
        public static readonly string[] SkinModels = new string[1];

        /// <summary>Show one costume, hide the rest. Index 0 is the original (kept when the
        /// requested skin's meshes are missing).</summary>
        public static void Wear(Transform rig, int skin)
        {
            if (!rig) return;
            // A missing Skin child, or a skin of 0 or below, falls back to Skin0.
            int show = skin > 0 && rig.Find("Skin" + skin) ? skin : 0;
            for (int i = 0; i < SkinModels.Length; i++)
            {
                Transform t = rig.Find("Skin" + i);
                if (t && t.gameObject.activeSelf != (i == show)) t.gameObject.SetActive(i == show);
            }
        }

        /// <summary>Destroy the alternate skin models of a rig, keeping only Skin0.</summary>
        public static void StripOutfits(GameObject rig)
        {
            if (!rig) return;
            for (int i = 1; i < SkinModels.Length; i++)
            {
                Transform t = rig.transform.Find("Skin" + i);
                // The child is destroyed at once, so a Wear in the same frame already falls back
                // to Skin0 for that slot.
                if (t) { t.SetParent(null, false); UnityEngine.Object.DestroyImmediate(t.gameObject); }
            }
        }

        /// <summary>A clone of the family's prefab, its bones set to rest.</summary>
        public static GameObject Instantiate(Transform parent, string family = Family)
        {
            // The template is built once per family and kept inactive across scene loads. Clones
            // start inactive like it.
            if (!templates.TryGetValue(family, out GameObject tpl))
            {
                tpl = Make(family);
                tpl.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(tpl);
                templates[family] = tpl;
            }
            var go = UnityEngine.Object.Instantiate(tpl, parent, false);
            go.name = "PainRig_" + family;
            return go;
        }
        private static readonly Dictionary<string, GameObject> templates = new Dictionary<string, GameObject>();

        // ---- clay: one shared matte material for every creature ----

        /// <summary>Any extracted model as a clay-shaded, animated creature, or null if the model is missing.</summary>
        public static GameObject Creature(string family, Transform parent, float scale)
        {
            if (!Media.HasModel(family)) return null;
            // The "C_" prefix keeps clay templates apart from rig templates of the same family.
            if (!templates.TryGetValue("C_" + family, out GameObject tpl))
            {
                ModelData d = Media.Model(family);
                tpl = new GameObject("PainClay_" + family);
                var anim = tpl.AddComponent<Animation>();
                anim.cullingType = AnimationCullingType.AlwaysAnimate;
                var rigBones = d.bones.Select(b => new GameObject(b.name).transform).ToArray();
                for (int i = 0; i < rigBones.Length; i++)
                {
                    BoneData b = d.bones[i];
                    rigBones[i].SetParent(b.parent < 0 ? tpl.transform : rigBones[b.parent], false);
                    rigBones[i].localPosition = V(b.rest.p);
                    rigBones[i].localRotation = Q(b.rest.q);
                    rigBones[i].localScale = V(b.rest.s);
                }
                foreach (MeshData md in d.meshes) BuildMesh(md, tpl.transform, rigBones, tpl.transform);
                // One matte clay for the lot.
                foreach (SkinnedMeshRenderer sm in tpl.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // This replaces the per-texture materials BuildMesh assigned. Creature meshes
                    // sit directly under the root, not in a Skin0 child.
                    sm.sharedMaterial = Clay;
                    sm.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                }
                if (d.clips != null && d.clips.Length > 0) BuildClips(d, anim, rigBones);
                tpl.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(tpl);
                templates["C_" + family] = tpl;
            }
            var go = UnityEngine.Object.Instantiate(tpl, parent, false);
            go.name = "PainClay_" + family;
            // Scale is set per instance, so one template serves every size.
            go.transform.localScale = Vector3.one * scale;
            go.SetActive(true);
            return go;
        }

        /// <summary>The shared clay material: light clay over a mottled grain, banded by the shader's toon ramp.</summary>
        public static Material Clay => clay ? clay : (clay = MakeClay(ClayColor));

        /// <summary>A warmer off-white variant of <see cref="Clay"/>.</summary>
        public static Material ClayWarm => clayWarm ? clayWarm : (clayWarm = MakeClay(new Color(0.90f, 0.80f, 0.62f)));

        public static Color ClayColor = new Color(0.86f, 0.82f, 0.72f);
        private static Material clay, clayWarm;
        private static Texture2D clayTex;

        private static Material MakeClay(Color c)
        {
            Material m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            m.color = c;
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.08f);
            if (m.HasProperty("_SpecularExponent")) m.SetFloat("_SpecularExponent", 3f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f);
            m.mainTexture = ClayTex;
            // CheckRamp never touches clay, so it keeps ramp 0.
            if (m.HasProperty("_RampInfo")) m.SetFloat("_RampInfo", 0f);
            return m;
        }

        /// <summary>A 256x256 texture of mottled noise (three octaves, edges matched so the
        /// tiling never seams) - the clay grain.</summary>
        private static Texture2D ClayTex
        {
            get
            {
                float[,] Grid(System.Random rng, int n)
                {
                    float[,] g = new float[n + 1, n + 1];
                    for (int x = 0; x <= n; x++)
                        for (int y = 0; y <= n; y++)
                            g[x, y] = (float)rng.NextDouble();
                    // Copying the first row and column onto the last makes the lattice periodic,
                    // so the repeating texture meets itself without a seam.
                    for (int k = 0; k <= n; k++) { g[k, n] = g[k, 0]; g[n, k] = g[0, k]; }
                    return g;
                }
                float Sample(float[,] g, int n, float u, float v)
                {
                    float fx = u * n, fy = v * n;
                    // Min keeps x0 + 1 within the grid. u never reaches 1, since its largest value
                    // is 255/256.
                    int x0 = Mathf.Min(n - 1, (int)fx), y0 = Mathf.Min(n - 1, (int)fy);
                    float tx = Mathf.SmoothStep(0, 1, fx - x0), ty = Mathf.SmoothStep(0, 1, fy - y0);
                    return Mathf.Lerp(Mathf.Lerp(g[x0, y0], g[x0 + 1, y0], tx),
                                      Mathf.Lerp(g[x0, y0 + 1], g[x0 + 1, y0 + 1], tx), ty);
                }
                const int res = 256;
                if (clayTex) return clayTex;
                clayTex = new Texture2D(res, res, TextureFormat.RGBA32, true, false);
                clayTex.wrapMode = TextureWrapMode.Repeat;
                clayTex.filterMode = FilterMode.Trilinear;
                clayTex.anisoLevel = 4;
                Color[] px = new Color[res * res];
                // The fixed seed gives the same grain on every run.
                System.Random rng = new System.Random(23);
                var coarse = Grid(rng, 4);
                var mid = Grid(rng, 16);
                var fine = Grid(rng, 64);
                for (int y = 0; y < res; y++)
                    for (int x = 0; x < res; x++)
                    {
                        float u = x / (float)res, v = y / (float)res;
                        // The weights sum to 1, so n stays in 0..1 and grey in 0.8..1.0.
                        float n = Sample(coarse, 4, u, v) * .5f + Sample(mid, 16, u, v) * .3f + Sample(fine, 64, u, v) * .2f;
                        float grey = .8f + .2f * n;
                        px[y * res + x] = new Color(grey, grey * .99f, grey * .97f, 1);
                    }
                clayTex.SetPixels(px);
                // Mipmaps are built for the trilinear filter.
                clayTex.Apply(true);
                return clayTex;
            }
        }

        private static GameObject Make(string family)
        {
            ModelData d = Media.Model(family);
            GameObject go = new GameObject("PainRig_" + family);
            Animation anim = go.AddComponent<Animation>();
            anim.cullingType = AnimationCullingType.AlwaysAnimate;

            Transform[] bones = d.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++)
            {
                BoneData b = d.bones[i];
                bones[i].SetParent(b.parent < 0 ? go.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p);
                bones[i].localRotation = Q(b.rest.q);
                bones[i].localScale = V(b.rest.s);
            }
            // Skin0 is the original; every alternate costume is its own SkinModels slot
            GameObject skin0 = new GameObject("Skin0");
            skin0.transform.SetParent(go.transform, false);
            foreach (MeshData m in d.meshes) BuildMesh(m, skin0.transform, bones, go.transform);
            // Alternate costumes ride the same skeleton, so they animate free; any missing
            // model is just skipped
            for (int s = 1; s < SkinModels.Length; s++)
            {
                if (!Media.HasModel(SkinModels[s])) continue;
                ModelData sd = Media.Model(SkinModels[s]);
                GameObject sk = new GameObject("Skin" + s);
                sk.transform.SetParent(go.transform, false);
                Transform[] bindBones = bones;
                if (sd.bones != null && sd.bones.Length > 0)
                {
                    // A costume with its own extra bones: they join the same skeleton.
                    var all = bones.ToList();
                    for (int i = 0; i < sd.bones.Length; i++)
                    {
                        BoneData sb = sd.bones[i];
                        Transform t = new GameObject(sb.name).transform;
                        // Parent indices address the combined list: base bones first, then this
                        // costume's earlier bones. For example, with 50 base bones, parent 50 is
                        // the costume's first bone.
                        t.SetParent(all[sb.parent], false);
                        t.localPosition = V(sb.rest.p);
                        t.localRotation = Q(sb.rest.q);
                        t.localScale = V(sb.rest.s);
                        all.Add(t);
                    }
                    bindBones = all.ToArray();
                }
                foreach (MeshData m in sd.meshes) BuildMesh(m, sk.transform, bindBones, go.transform);
                sk.SetActive(false);
            }

            BuildClips(d, anim, bones);
            // A matching "Seal" model's clips layer onto the same skeleton
            if (Media.HasModel(family + "Seal"))
            {
                ModelData sd = Media.Model(family + "Seal");
                if (sd.bones != null && sd.bones.Length == bones.Length) BuildClips(sd, anim, bones);
            }
            HullOutline.Add(go, "_kao_0", HullOutline.FaceWidth);
            HullOutline.Add(go, "_kao_1", HullOutline.FaceWidth);
            return go;
        }

        /// <summary>Rebuild a model's clips into an animation component over the given bone objects.</summary>
        private static void BuildClips(ModelData data, Animation anim, Transform[] bones)
        {
            // Paths come from data.bones, so data.bones must line up index for index with bones.
            // The Seal clips are only built when the bone counts match.
            string[] paths = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // Curves address their target by the full hierarchy path below the rig root.
                string p = data.bones[i].name;
                for (int k = data.bones[i].parent; k >= 0; k = data.bones[k].parent)
                    p = data.bones[k].name + "/" + p;
                paths[i] = p;
            }

            foreach (ClipData c in data.clips)
            {
                // "dow0" loops even when its data does not mark it as looping. All other clips
                // hold their last frame.
                bool looping = c.loop || c.name == "dow0";
                AnimationClip clip = new AnimationClip { legacy = true, frameRate = 30f, wrapMode = looping ? WrapMode.Loop : WrapMode.ClampForever };
                // Frames are spread evenly over the duration. For example, 31 frames over 1 s
                // gives dt = 1/30, and a single frame falls back to 1/30.
                float dt = c.frames.Length > 1 ? c.duration / (c.frames.Length - 1) : 1f / 30f;
                for (int i = 0; i < bones.Length; i++)
                {
                    for (int comp = 0; comp < 10; comp++)
                    {
                        Keyframe[] keys = new Keyframe[c.frames.Length];
                        bool flat = true;
                        float first = 0f;
                        for (int k = 0; k < keys.Length; k++)
                        {
                            PoseData pose = c.frames[k].bones[i];
                            // The channel layout is 0-2 position, 3-6 rotation xyzw, 7-9 scale,
                            // matching the property names built below.
                            float v = comp < 3 ? pose.p[comp] : comp < 7 ? pose.q[comp - 3] : pose.s[comp - 7];
                            keys[k] = new Keyframe(k * dt, v);
                            if (k == 0) first = v; else if (v != first) flat = false;
                        }
                        // A channel with every key equal collapses to two keys spanning the clip.
                        // For example, 31 identical frames become keys at 0 and at duration.
                        if (flat && keys.Length > 2) keys = new[] { keys[0], new Keyframe(c.duration, first) };
                        for (int k = 0; k < keys.Length; k++)
                        {
                            // The tangents are the slopes to the neighbouring keys, so curves stay
                            // close to linear between sampled frames. The 1e-4 floor guards keys
                            // with equal times, and the end tangents are flat.
                            keys[k].inTangent = k > 0 ? (keys[k].value - keys[k - 1].value) / Mathf.Max(1e-4f, keys[k].time - keys[k - 1].time) : 0f;
                            keys[k].outTangent = k + 1 < keys.Length ? (keys[k + 1].value - keys[k].value) / Mathf.Max(1e-4f, keys[k + 1].time - keys[k].time) : 0f;
                        }
                        string prop = comp < 3 ? "localPosition." + "xyz"[comp] : comp < 7 ? "localRotation." + "xyzw"[comp - 3] : "localScale." + "xyz"[comp - 7];
                        clip.SetCurve(paths[i], typeof(Transform), prop, new AnimationCurve(keys));
                    }
                }
                // Rotation x, y, z and w are curved separately. This flips quaternion signs
                // between keys so the interpolation takes the short way round.
                clip.EnsureQuaternionContinuity();
                anim.AddClip(clip, c.name);
            }
        }

        // ---- helpers ----

        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        private static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }

        /// <summary>Build one extracted mesh as a shared rigid Mesh + Pain material. The same vertex
        /// build the rig meshes use, minus bones.</summary>
        public static Mesh PropMesh(string model, int index, out Material mat)
        {
            ModelData d = Media.Model(model);
            MeshData m = d.meshes[Mathf.Clamp(index, 0, d.meshes.Length - 1)];
            int n = m.v.Length / 3;
            var mesh = new Mesh { name = "Pain_" + m.name };
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            Vector3[] vs = new Vector3[n], ns = new Vector3[n]; Vector2[] uv = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                vs[i] = new Vector3(m.v[i * 3], m.v[i * 3 + 1], m.v[i * 3 + 2]);
                ns[i] = new Vector3(m.n[i * 3], m.n[i * 3 + 1], m.n[i * 3 + 2]);
                uv[i] = new Vector2(m.uv[i * 2], m.uv[i * 2 + 1]);
            }
            mesh.vertices = vs; mesh.normals = ns; mesh.uv = uv;
            mesh.triangles = m.tri;
            mesh.RecalculateBounds();
            mat = Mat(m.texture);
            return mesh;
        }

        private static void BuildMesh(MeshData d, Transform parent, Transform[] bones, Transform root)
        {
            var go = new GameObject(d.name);
            go.transform.SetParent(parent, false);
            SkinnedMeshRenderer r = go.AddComponent<SkinnedMeshRenderer>();

            Mesh mesh = new Mesh { name = "Pain_" + d.name };
            // 32-bit indices allow meshes with more than 65535 vertices.
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            int n = d.v.Length / 3;
            Vector3[] vs = new Vector3[n], ns = new Vector3[n];
            Vector2[] uv = new Vector2[n];
            BoneWeight[] ws = new BoneWeight[n];
            // Iris meshes get their UVs scaled about the iris centre by PupilScale.
            bool iris = d.name.Contains("eye_l_") || d.name.Contains("eye_r_");
            for (int i = 0; i < n; i++)
            {
                vs[i] = new Vector3(d.v[i * 3], d.v[i * 3 + 1], d.v[i * 3 + 2]);
                ns[i] = new Vector3(d.n[i * 3], d.n[i * 3 + 1], d.n[i * 3 + 2]);
                uv[i] = new Vector2(d.uv[i * 2], d.uv[i * 2 + 1]);
                // For example, a uv of (0.7, 0.5) with PupilScale 0.9 becomes (0.68, 0.5).
                if (iris && PupilScale != 1f) uv[i] = IrisCentre + (uv[i] - IrisCentre) * PupilScale;
                ws[i] = new BoneWeight
                {
                    boneIndex0 = d.bi[i * 4], boneIndex1 = d.bi[i * 4 + 1], boneIndex2 = d.bi[i * 4 + 2], boneIndex3 = d.bi[i * 4 + 3],
                    weight0 = d.bw[i * 4], weight1 = d.bw[i * 4 + 1], weight2 = d.bw[i * 4 + 2], weight3 = d.bw[i * 4 + 3],
                };
            }
            mesh.vertices = vs; mesh.normals = ns; mesh.uv = uv;
            mesh.triangles = d.tri;
            mesh.boneWeights = ws;
            // Bind poses are taken from the current rest pose, in root space. This must run while
            // the bones still sit at rest, before any clip plays.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();

            r.sharedMesh = mesh;
            r.bones = bones;
            r.rootBone = bones[0];
            r.updateWhenOffscreen = true;
            // This replaces the recalculated bounds with a box 6 units wide, centred one unit up,
            // so posed limbs are not culled.
            r.localBounds = new Bounds(Vector3.up, Vector3.one * 6f);   // generous: avoids culling the posed body
            r.sharedMaterial = Mat(d.texture);
        }
    }

    /// <summary>One playing attack gesture over the rig (clip + fade + optional post-pose).</summary>
    public sealed class Gesture
    {
        public string clip;
        public float startF, endF, duration, started;
        public float playSeconds;          // 0 = one full cycle (duration)
        public bool keepFadeIn;
        public float fadeIn = 0.06f, fadeOut = 0.12f;
        public float tailSeconds;          // ease toward tailF after play
        public float legsFrom, legsUntil, holdSeconds;
        public float yawDeg, leanDeg, uprightDeg, headUp, guardL, capeFlare;
        public bool fullBodyWhenStill = true, commit, keepArmR, freeCape;
        private float pausedDone, pauseFrom = -1f, pauseUntil = -1f;
        /// <summary>
        /// This is the time elapsed in the current pause, capped at pauseUntil. It stays 0 until
        /// the first Pause call.
        /// </summary>
        private float PauseNow => pauseFrom < 0f ? 0f : Mathf.Min(Time.time, pauseUntil) - pauseFrom;
        /// <summary>
        /// Time spent paused, past or current, is subtracted, so Frame stands still during a pause.
        /// </summary>
        public float Age => Time.time - started - pausedDone - PauseNow;
        public bool Paused => Time.time < pauseUntil;
        public void Pause(float s)
        {
            // A pause in progress is neither extended nor restarted.
            if (Paused) return;   // already frozen here
            // The finished pause is folded into pausedDone before pauseFrom moves, so it keeps
            // counting against Age.
            pausedDone += PauseNow;
            pauseFrom = Time.time;
            pauseUntil = Time.time + s;
        }
        public float Play => playSeconds > 0f ? playSeconds : duration;  // the shown sweep length
        public float hitF = -1f;           // >=0 and hitFrac in (0,1): two-speed play - peak lands
        public float hitFrac = 0.5f;       // at this share of the play time
        public float tailF = -1f;          // >endF: after play, ease end->tail
        public float preEase = 1f;         // !=1: pre-hit segment eased by (t/hitFrac)^preEase
        public float fadePow = 1f;
        public System.Action<CharVisual, float> post;
        public bool holdLegs;
        public bool holdBody;
        public Vector3[] legPos;
        public Quaternion[] legRot;

        /// <summary>The (possibly fractional) frame this gesture is at: a straight or two-speed
        /// sweep over the play time, then an optional hold and ease toward tailF.</summary>
        public float Frame
        {
            get
            {
                float a = Age, play = Play;
                if (a > play && tailF > endF && holdSeconds > 0f && a <= play + holdSeconds)
                {
                    float q = (a - play) / holdSeconds;
                    // The hold drifts only 12% of the way toward tailF, eased by q(2-q). For
                    // example, endF 10 and tailF 20 reach 11.2 when the hold ends.
                    return endF + (tailF - endF) * 0.12f * q * (2f - q);
                }
                if (a > play && tailF > endF && tailSeconds > 0f)
                    return Mathf.Lerp(holdSeconds > 0f ? endF + (tailF - endF) * 0.12f : endF, tailF,
                        Smooth01((a - play - holdSeconds) / tailSeconds));
                float u = Mathf.Clamp01(a / play);
                if (hitF < 0f || hitFrac <= 0f || hitFrac >= 1f) return Mathf.Lerp(startF, endF, u);
                // r1 and r2 are the average frame rates per unit of play before and after the hit.
                // For example, startF 0, hitF 10, endF 20 and hitFrac 0.25 give r1 = 40, r2 = 13.3
                // and a shared r of 26.7.
                float r1 = (hitF - startF) / hitFrac, r2 = (endF - hitF) / (1f - hitFrac);
                float r = 0.5f * (r1 + r2);
                if (u < hitFrac)
                {
                    // With preEase above 1 the approach starts slow and hurries into the hit.
                    // Below 1 it does the reverse.
                    float s = preEase != 1f ? Mathf.Pow(u / hitFrac, preEase) : u / hitFrac;
                    // Hermite tangents are in frames per unit of s, so the rates are scaled by the
                    // segment length. Both segments meet the hit with slope r, which keeps the
                    // speed continuous at the peak.
                    return Hermite(startF, hitF, r1 * 0.85f * hitFrac, r * hitFrac, s);
                }
                float w = (u - hitFrac) / (1f - hitFrac);
                // The entry slope here is the same rate r as the pre-hit exit slope. The end
                // tangent is damped to 0.8 of r2, so the sweep settles into endF.
                return Hermite(hitF, endF, r * (1f - hitFrac), r2 * 0.8f * (1f - hitFrac), w);
            }
        }
        /// <summary>
        /// This is 35% smoothstep blended with 65% linear. The ease keeps a start and end slope of
        /// 0.65 instead of stopping dead.
        /// </summary>
        private static float Smooth01(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x) * 0.35f + x * 0.65f; }
        /// <summary>Cubic Hermite between p0 and p1 with tangents m0 and m1.</summary>
        private static float Hermite(float p0, float p1, float m0, float m1, float s)
        {
            float s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * p0 + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * p1 + (s3 - s2) * m1;
        }
    }

    /// <summary>An action animation playing over the rig from startF to endF over its duration.</summary>
    public sealed class ActionPlay
    {
        public string clip;
        public float startF, endF, duration, started, yaw;
        public bool holdEnd;
        public float loopA, loopB, loopPeriod;
        public float Age => Time.time - started;
        /// <summary>
        /// The 0.01 floor keeps a zero duration from dividing by zero. Such a clip jumps straight
        /// to endF.
        /// </summary>
        public float Frame => Mathf.Lerp(startF, endF, Mathf.Clamp01(Age / Mathf.Max(0.01f, duration)));
    }
}
