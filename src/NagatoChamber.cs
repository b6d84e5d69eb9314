/*
 * Stages a short cutscene in a stone chamber built at Origin, far above the level, and seen
 * through the chamber's own camera. Play replaces any running chamber with a new GameObject
 * carrying this component and records the start time, length and optional speaker. Start then
 * builds geometry, lights and the character model, and creates a disabled camera. Each LateUpdate
 * derives the elapsed time t and the progress u = t / dur, fades a full-screen black overlay at
 * both ends, swaps in the chamber ambient while the camera runs, poses the model, drives glows and
 * light levels, and moves the camera through three shots. Cached textures and meshes are static
 * and shared by every chamber; OnDestroy restores the ambient settings and removes the overlay.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace PainMod
{
    /// <summary>
    /// Pre-fight scene: Nagato, seated on a drum in a dark stone chamber built far
    /// above the level, performs a seal while the chamber's own camera frames him.
    /// The camera, lights and fade overlay live and die with this object.
    /// </summary>
    public sealed class NagatoChamber : MonoBehaviour
    {
        /// <summary>
        /// World position of the chamber root. Build works in root-local units and converts bone
        /// world positions back by subtracting this. The camera's 200-unit far clip hides anything
        /// farther away, such as geometry near y = 0.
        /// </summary>
        public static Vector3 Origin = new Vector3(0, 9000, 0);
        /// <summary>
        /// Measured in seconds of t, not in 0..1 progress. Once t reaches this value (and is still
        /// below dur), the voice line is posted one time, and only when a speaker was passed to
        /// Play.
        /// </summary>
        public static float VoiceAt = 0.05f;
        /// <summary>
        /// Build overwrites this with rimY - 0.52, which is 1.05 for the built drum. LateUpdate
        /// only uses it to place a fallback face point when the model has no head bone.
        /// </summary>
        public static float SeatY = 1.4f;
        /// <summary>
        /// Build sets DrumH to 1.45 and DrumR to 0.66 before using them, so these initial values
        /// are replaced once any chamber builds. DrumZ shifts the drum, model, legs, cables and
        /// lights along z. NagatoScale is the uniform scale given to the model.
        /// </summary>
        public static float DrumH = 1.8f, DrumR = 0.84f, DrumZ = 0.35f, NagatoScale = 1.2f;
        /// <summary>
        /// Chooses the richer variant: PodTex on the drum, a darker stone tint, deeper cracks in
        /// SlabTex, and the AddDetail pass. SlabTex is cached the first time it is read, so its
        /// crack depth follows whatever this value was at that moment.
        /// </summary>
        public static bool Detail = true;
        /// <summary>
        /// Number of vertical ribs AddDetail runs around the drum. Zero adds none.
        /// </summary>
        public static int Ribs = 16;
        /// <summary>
        /// Flat ambient colour used while the chamber camera runs. During the close shot it is
        /// multiplied by CloseAmb.
        /// </summary>
        public static Color Amb = new Color(0.095f, 0.105f, 0.1f);
        /// <summary>
        /// Intensity given to each of the eight caveWall point lights when they are built. The
        /// close shot later scales it like the other lights.
        /// </summary>
        public static float WallGlow = 3.6f;
        /// <summary>
        /// Intensity of closeKey during the close shot, which lasts while u is in [0.34, 0.66). At
        /// all other times closeKey is held at zero.
        /// </summary>
        public static float CloseKey = 7f;
        public static float RobeDark = 0.62f;   // darkens the robe materials for the dim chamber
        /// <summary>
        /// The lights this scales exclude key, faceL, under, the three fissure lights and closeKey;
        /// each of those is driven by its own rule.
        /// </summary>
        public static float CloseDim = 0.10f;   // other chamber lights during the close shot
        /// <summary>
        /// Multiplier on Amb during the close shot. With 0.35 the ambient drops to 35% of the
        /// chamber value.
        /// </summary>
        public static float CloseAmb = 0.35f;

        /// <summary>
        /// Timing of the seal, in progress u. The clip blend runs from u = SealFrom over a span of
        /// SealIn, eased with SmoothStep. With 0.40 and 0.14 it goes from u = 0.40 to u = 0.54; at
        /// u = 0.47 the ramp reads 0.5.
        /// </summary>
        public static float SealFrom = 0.40f, SealIn = 0.14f;

        // Leg and root bones keep their rest pose; only the upper body is sampled from the clip.
        static readonly string[] LegBones =
        {
            "l thigh", "r thigh", "l calf", "r calf", "l foot", "r foot", "l toe0", "r toe0"
        };

        /// <summary>
        /// These are keys in the bones map, that is, the part of each transform name after its
        /// first space. After each clip sample, these bones and LegBones are put back to their
        /// stored rest pose.
        /// </summary>
        static readonly string[] RootBones = { "trall", "3ngt00t0", "pelvis" };

        /// <summary>
        /// The one running chamber. Play destroys it before making a new one. OnDestroy clears it
        /// only while it still points at itself, so the deferred destroy of an old chamber cannot
        /// wipe out the reference to its replacement.
        /// </summary>
        private static NagatoChamber live;
        /// <summary>
        /// start is the Time.time at which the show begins (the time of the Play call plus delay).
        /// dur is the show length in seconds. Every phase in LateUpdate is measured from these two
        /// values.
        /// </summary>
        private float start, dur;
        private Camera cam;
        private Transform nagato, head, root;
        private Light key, under, rim;
        /// <summary>
        /// Static, so it outlives any single chamber. Build only creates it when this reference is
        /// missing, and later chambers reuse it.
        /// </summary>
        private static ParticleSystem motes;
        private static Material moteMat;
        private CharacterBody speaker;
        private bool voiced;
        /// <summary>
        /// Root-local heights of the drum rim, chest and shoulders, and the depth of the back line.
        /// Build first estimates them from the drum, then refines them from bones. Rods, cables,
        /// the beam, several lights and the camera targets are all placed from these values.
        /// </summary>
        private float rimY, chestY, shoulderY, backZ;
        private Light faceL, closeKey;
        /// <summary>
        /// Build-time intensities of key and faceL. During the close shot these baselines are
        /// scaled to 12% and 10%.
        /// </summary>
        private float keyI0, faceI0;
        private bool closeLogged;

        /// <summary>
        /// hang holds one pivot per ceiling chain, rotated each frame to make it sway. rodGlow
        /// holds one material per rod, so each rod can flicker with its own phase.
        /// </summary>
        private readonly List<Transform> hang = new List<Transform>();
        private readonly List<Material> rodGlow = new List<Material>();
        private readonly List<Transform> rodTips = new List<Transform>();
        /// <summary>
        /// bones, rest and restP are filled together from the model's transforms. Every key in rest
        /// therefore also exists in bones and restP, and the per-frame pose reset in LateUpdate
        /// relies on that.
        /// </summary>
        private readonly Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
        private readonly Dictionary<string, Quaternion> rest = new Dictionary<string, Quaternion>();
        /// <summary>
        /// Lights and materials of the floor crack. They follow the fissure ramp and are skipped by
        /// the close-shot dimming.
        /// </summary>
        private readonly List<Light> fissure = new List<Light>();
        private readonly List<Material> fissureMats = new List<Material>();
        /// <summary>
        /// Transforms of the four leg slabs. AddDetail reads them again to place iron fittings on
        /// each slab.
        /// </summary>
        private readonly List<Transform> legT = new List<Transform>();
        /// <summary>
        /// allL and allI are parallel lists: every light under the root except closeKey, paired
        /// with its intensity at the end of Build. The close-shot dimming always scales from these
        /// stored values, so it never compounds from frame to frame.
        /// </summary>
        private readonly List<Light> allL = new List<Light>();
        private readonly List<float> allI = new List<float>();
        private readonly Dictionary<string, Vector3> restP = new Dictionary<string, Vector3>();

        /// <summary>
        /// True only while a chamber exists and its camera is enabled, which is from t = 0 to t =
        /// dur. It is false before the show starts, after it ends, and once the chamber has been
        /// destroyed.
        /// </summary>
        public static bool Active
        {
            get { return live && live.cam && live.cam.enabled; }
        }

        /// <summary>
        /// Replaces any running chamber with a fresh one. Building happens later, in Unity's Start
        /// on the new object, and the show begins delay seconds from now. If delay is under 0.28 s,
        /// the overlay is already partly black on the first frame. speaker is used only for the
        /// voice line.
        /// </summary>
        public static void Play(float delay, float duration, CharacterBody speaker = null)
        {
            // Destroy is deferred to the end of the frame. The old chamber's OnDestroy still runs,
            // restoring ambient lighting and removing its own overlay.
            if (live) Destroy(live.gameObject);
            var go = new GameObject("PainNagatoChamber");
            live = go.AddComponent<NagatoChamber>();
            live.start = Time.time + delay;
            live.dur = duration;
            live.speaker = speaker;
        }

        /// <summary>
        /// Build runs inside a try, so a failure partway through keeps whatever was already built
        /// and still creates the camera. Unity runs Start before this object's first LateUpdate, so
        /// the camera exists when LateUpdate starts driving it.
        /// </summary>
        private void Start()
        {
            root = transform;
            // The root must be in place before Build, because Build reads world positions (pelvis
            // seating, bone heights) and subtracts Origin to get root-local values.
            root.position = Origin;
            try {
                Build();
            } catch (Exception e) {
                Plugin.Log.LogWarning("PAIN_CHAMBER build " + e.Message);
            }
            cam = new GameObject("PainChamberCam").AddComponent<Camera>();
            cam.transform.SetParent(root, false);
            // A solid clear colour at camera depth 120 makes this camera cover the whole frame
            // over any camera with a lower depth. The near clip of 0.05 allows the close face
            // shot.
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.008f, 0.006f, 0.012f);
            cam.depth = 120f;
            cam.fieldOfView = 42f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 200f;
            // Stays off until the first LateUpdate with t >= 0, and is turned off again once t
            // passes dur.
            cam.enabled = false;
            Plugin.Log.LogInfo("PAIN_CHAMBER built");
        }

        /// <summary>
        /// Makes a material on the game's deferred standard shader, or on Unity's Standard shader
        /// when Shader.Find returns null. Specular strength is set only where the chosen shader has
        /// that property.
        /// </summary>
        private static Material Lit(Color c, float spec = 0.1f)
        {
            Material m = new Material(
                Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            m.color = c;
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", spec);
            return m;
        }

        /// <summary>
        /// Copies the material Rigs.Mat returns for tex (new Material(source) makes a separate
        /// instance), then tints and tiles the copy, so the source material is left as it was.
        /// </summary>
        private static Material LitTex(string tex, Color tint, Vector2 tiling, float spec = 0.1f)
        {
            Material m = new Material(Rigs.Mat(tex));
            m.color = tint;
            m.mainTextureScale = tiling;
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", spec);
            return m;
        }

        /// <summary>
        /// Creates a Unity primitive parented to the chamber root, with a root-local pose. A
        /// unit-scale cylinder is 2 units tall and 1 unit wide, which is why callers halve lengths
        /// in the y scale and pass diameters for x and z.
        /// </summary>
        private GameObject Prim(PrimitiveType t, Vector3 p, Vector3 s, Material m, Vector3 euler = default)
        {
            GameObject go = GameObject.CreatePrimitive(t);
            // Destroy is deferred, so the collider still exists until the end of the current
            // frame.
            Destroy(go.GetComponent<Collider>()); // render only; no physics
            go.transform.SetParent(root, false);
            go.transform.localPosition = p;
            go.transform.localScale = s;
            go.transform.localRotation = Quaternion.Euler(euler);
            // Uses sharedMaterial, so every primitive given the same material shares one instance.
            go.GetComponent<Renderer>().sharedMaterial = m;
            return go;
        }

        // 256x256 wood: eight planks with grooves at their edges, a wavy grain
        // and a few darker knots.
        static Texture2D woodTex;
        /// <summary>
        /// Built on first read and cached in a static field. The Unity null check also rebuilds it
        /// if the texture was destroyed. The fixed seed 3 produces the same image every time. The
        /// 256-pixel width is split into 8 planks of 32 pixels, and each plank gets its own
        /// brightness (0.78 to 1.18) and grain phase.
        /// </summary>
        private static Texture2D WoodTex
        {
            get
            {
                if (woodTex) return woodTex;
                Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Repeat;
                woodTex = t;
                var px = new Color[256 * 256];
                System.Random r = new System.Random(3);
                int n = 8; float[] amp = new float[n], ph = new float[n];
                for (int i = 0; i < n; i++) { amp[i] = 0.78f + (float)r.NextDouble() * 0.4f; ph[i] = (float)r.NextDouble() * 20f; }
                var kx = new List<Vector3>();
                for (int i = 0; i < 5; i++) kx.Add(new Vector3((float)r.NextDouble() * 256f, (float)r.NextDouble() * 256f, 3f + (float)r.NextDouble() * 4f));
                // Example pixel at tx = 40: it falls in plank si = 1 with lf = 0.25. The groove
                // factor is 1, and the plank factor is clamp01(0.25 * 14) * 0.25 + 0.75 = 1.
                // Within 1/14 of a plank edge the plank factor falls toward 0.75, and within 0.045
                // of the edge (about 1.4 px) the groove factor cuts brightness to 0.25.
                for (int ty = 0; ty < 256; ty++) for (int tx = 0; tx < 256; tx++) {
                    float seg = 256f / n;
                    int si = Mathf.Min(n - 1, (int)(tx / seg));
                    float lf = tx / seg - si;
                    float groove = (lf < 0.045f || lf > 0.955f) ? 0.25f : 1f;
                    float plank = Mathf.Clamp01(Mathf.Min(lf, 1f - lf) * 14f) * 0.25f + 0.75f;
                    // The grain mostly varies down the plank (ty), with a per-plank phase and a
                    // slow wobble that bends the lines, plus a small diagonal term.
                    float grain = 0.86f + 0.10f * Mathf.Sin(ty * 0.19f + ph[si] + Mathf.Sin(ty * 0.031f + si) * 3f) + 0.05f * Mathf.Sin(ty * 0.73f + tx * 0.21f);
                    float knot = 1f;
                    foreach (var k in kx) {
                        float d = Vector2.Distance(new Vector2(tx, ty), new Vector2(k.x, k.y));
                        // Inside 2.4 times its radius (radius 3 to 7 px), a knot darkens linearly
                        // toward 0.55 at its centre. Where knots overlap, Min keeps the darker
                        // value.
                        if (d < k.z * 2.4f) knot = Mathf.Min(knot, 0.55f + 0.45f * Mathf.Clamp01(d / (k.z * 2.4f)));
                    }
                    float v = amp[si] * grain * groove * plank * knot;
                    // v is a single brightness factor applied to a fixed brown. Alpha is always 1.
                    px[ty * 256 + tx] = new Color(0.20f * v, 0.135f * v, 0.085f * v, 1f);
                }
                // Apply(true) rebuilds the mip chain. The texture was created with mips and uses
                // trilinear filtering, so the mips must be up to date.
                t.SetPixels(px); t.Apply(true);
                t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
                return t;
            }
        }

        // Pedestal profile: radius over normalized height, swelling in the middle.
        static float PodR(float y01)
        {
            // For y01 from 0 to 1, the sine's argument stays between 0.12 and about 3.01 radians,
            // so Pow always gets a positive base. The radius is about 0.81 at the bottom, about
            // 0.82 at the top, and reaches its 1.3 peak near y01 = 0.5.
            return 0.7f + 0.6f * Mathf.Pow(Mathf.Sin(y01 * Mathf.PI * 0.92f + 0.12f), 0.8f);
        }

        static Mesh drumMesh;
        /// <summary>
        /// A unit-height body of revolution with radius PodR(y); Build scales it by (DrumR, DrumH,
        /// DrumR). Each ring has pw + 1 vertices, and the last repeats the first angle so U can run
        /// from 0 to 3 without wrapping back. Built once and cached.
        /// </summary>
        private static Mesh Drum
        {
            get
            {
                if (drumMesh) return drumMesh;
                var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
                // pedestal: one-piece profile from PodR
                int pw = 40, ph = 14;
                // Rows 0 to ph give 15 rings of 41 vertices each. Vertex (j, i) sits at index j *
                // 41 + i, and the strip loops below depend on that layout.
                for (int j = 0; j <= ph; j++) {
                    float yn = (float)j / ph;
                    float r = PodR(yn);
                    for (int i = 0; i <= pw; i++) {
                        float a = (float)i / pw * Mathf.PI * 2f;
                        v.Add(new Vector3(Mathf.Cos(a) * r, yn, Mathf.Sin(a) * r));
                        u.Add(new Vector2((float)i / pw * 3f, yn * 1.4f));
                    }
                }
                for (int j = 0; j < ph; j++) for (int i = 0; i < pw; i++) {
                    int q = j * (pw + 1) + i, q2 = q + pw + 1;
                    // Two triangles per quad between ring j and ring j + 1. This winding makes the
                    // outer faces the visible side.
                    t.AddRange(new[] { q, q2, q + 1, q + 1, q2, q2 + 1 });
                }
                // inner rings below the top edge, wound the other way
                {
                    // bb is the index of the first inner-ring vertex, which comes right after the
                    // 615 outer vertices.
                    int bb = v.Count;
                    int bp = 3;
                    for (int j = 0; j <= bp; j++) {
                        // The inner rings sit at yn 1, 0.92, 0.84 and 0.76, at 93% of the profile
                        // radius, forming the inside wall of the top lip.
                        float yn = 1f - j * 0.08f;
                        float r = PodR(yn) * 0.93f;
                        for (int i = 0; i <= pw; i++) {
                            float a = (float)i / pw * Mathf.PI * 2f;
                            v.Add(new Vector3(Mathf.Cos(a) * r, yn, Mathf.Sin(a) * r));
                            u.Add(new Vector2((float)i / pw * 3f, 0.1f));
                        }
                    }
                    for (int j = 0; j < bp; j++) for (int i = 0; i < pw; i++) {
                        int q = bb + j * (pw + 1) + i, q2 = q + pw + 1;
                        // The reversed order makes these faces point toward the axis, so the inner
                        // wall shows from inside and above.
                        t.AddRange(new[] { q, q + 1, q2, q + 1, q2 + 1, q2 });
                    }
                    // join the outer top ring to the first inner ring
                    int d0 = ph * (pw + 1);
                    // d0 = 14 * 41 = 574 is the first vertex of the outer top ring. This strip
                    // joins that ring to the first inner ring and closes the lip.
                    for (int i = 0; i < pw; i++) {
                        int p = d0 + i, pb = bb + i;
                        t.AddRange(new[] { p, pb, p + 1, p + 1, pb, pb + 1 });
                    }
                }
                drumMesh = new Mesh { name = "PainGedoDrum" };
                drumMesh.SetVertices(v); drumMesh.SetUVs(0, u); drumMesh.SetTriangles(t, 0);
                // Normals come from the triangle winding, so the reversed inner rings get normals
                // pointing inward.
                drumMesh.RecalculateNormals(); drumMesh.RecalculateBounds();
                return drumMesh;
            }
        }

        static Mesh legMesh;
        // A bent chair-leg: a box section swept along a quadratic curve.
        static Mesh Leg
        {
            // Sweeps a rectangular section along a quadratic Bezier from k0, past the control
            // point k1, to tp. It samples 17 points and builds 4 corners at each. Built once and
            // cached in legMesh.
            get
            {
                if (legMesh) return legMesh;
                var v = new List<Vector3>(); var t = new List<int>(); var u = new List<Vector2>();
                // spine: knee top, knee pad, then a long fall to the tip
                Vector3 k0 = new Vector3(0.20f, 0.75f, 0f);
                // k1 is only a control point, so the curve bends toward it without passing through
                // it.
                Vector3 k1 = new Vector3(1.05f, 0.30f, 0f);   // knee pad end
                Vector3 tp = new Vector3(0.80f, -1.75f, 0f);
                float th = 0.78f;
                // cross-section per spine sample: 4 corners
                var p = new List<Vector3>(); var nm = new List<Vector3>(); var hw = new List<float>();
                // n = 16 segments give 17 samples along the spine.
                int n = 16;
                for (int s = 0; s <= n; s++) {
                    float x = s / (float)n;
                    // q is the Bezier point at x, and tan is the normalized derivative. nm is the
                    // tangent turned 90° in the XY plane, so the section's width lies in XY and
                    // its thickness th runs along z.
                    Vector3 q = (1 - x) * (1 - x) * k0 + 2 * (1 - x) * x * k1 + x * x * tp;
                    Vector3 tan = (2 * (1 - x) * (k1 - k0) + 2 * x * (tp - k1)).normalized;
                    p.Add(q);
                    nm.Add(new Vector3(-tan.y, tan.x, 0f));
                    // The width narrows from 0.36 to 0.30 along the curve, then to 80% of that
                    // over the last 10%. Example at x = 0.95: lerp gives about 0.303, the taper
                    // factor is 0.9, so the width is about 0.27.
                    hw.Add(Mathf.Lerp(0.36f, 0.30f, x) * (x > 0.9f ? Mathf.Lerp(1f, 0.8f, (x - 0.9f) / 0.1f) : 1f));
                }
                for (int s = 0; s <= n; s++) {
                    // Four corners per sample, at index s * 4 + 0..3, going around the section.
                    // The side loop below relies on this order.
                    Vector3 c = p[s], nrm = nm[s]; float w = hw[s] * 0.5f;
                    v.Add(c + nrm * w + Vector3.forward * th * 0.5f);
                    v.Add(c - nrm * w + Vector3.forward * th * 0.5f);
                    v.Add(c - nrm * w - Vector3.forward * th * 0.5f);
                    v.Add(c + nrm * w - Vector3.forward * th * 0.5f);
                    float vv = s / (float)n * 3f;
                    u.Add(new Vector2(0f, vv)); u.Add(new Vector2(1f, vv));
                    u.Add(new Vector2(1.3f, vv)); u.Add(new Vector2(2.3f, vv));
                }
                // Each side face joins corner e and corner (e + 1) mod 4 on sample s to the same
                // corners on sample s + 1. The mod closes the loop back to corner 0.
                for (int s = 0; s < n; s++) for (int e = 0; e < 4; e++) {
                    int a = s * 4 + e, b = s * 4 + (e + 1) % 4, a2 = a + 4, b2 = b + 4;
                    t.AddRange(new[] { a, a2, b, b, a2, b2 });
                }
                // cap the top face
                t.AddRange(new[] { 0, 1, 2, 0, 2, 3 });
                // cap the tip flat
                int tb = (n + 1) * 4;
                t.AddRange(new[] { tb, tb + 2, tb + 1, tb, tb + 3, tb + 2 });
                legMesh = new Mesh { name = "PainGedoLeg" };
                legMesh.SetVertices(v); legMesh.SetUVs(0, u); legMesh.SetTriangles(t, 0);
                legMesh.RecalculateNormals(); legMesh.RecalculateBounds();
                return legMesh;
            }
        }
        static Mesh slabMesh;
        /// <summary>
        /// A gently bowed plank: 15 sections up to a height of 2.15, with varying width, a sideways
        /// bow through the centre offset, and a constant thickness of 0.2 along z. Built once and
        /// cached.
        /// </summary>
        private static Mesh Slab
        {
            get
            {
                if (slabMesh) return slabMesh;
                var v = new List<Vector3>(); var t = new List<int>(); var u = new List<Vector2>();
                int n = 14;
                for (int s = 0; s <= n; s++) {
                    float yn = s / (float)n;
                    // The width runs from 0.34 to 0.46 with a sine, then tapers to 70% over the
                    // top 7%. Example at yn = 0: sin(0.3) ≈ 0.296, which gives a width of about
                    // 0.376.
                    float w = Mathf.Lerp(0.34f, 0.46f, Mathf.Sin(yn * Mathf.PI * 0.5f + 0.3f)) * (yn > 0.93f ? Mathf.Lerp(1f, 0.7f, (yn - 0.93f) / 0.07f) : 1f);
                    // The centre line bows sideways by up to 0.20 near mid-height and comes back
                    // toward x = 0 at the ends.
                    float centre = 0.20f * Mathf.Sin(yn * Mathf.PI * 0.9f);
                    Vector3 c = new Vector3(centre, yn * 2.15f, 0f);
                    float vv = yn * 2.4f;
                    v.Add(c + new Vector3(-w * 0.5f, 0f, -0.1f));
                    v.Add(c + new Vector3(w * 0.5f, 0f, -0.1f));
                    v.Add(c + new Vector3(w * 0.5f, 0f, 0.1f));
                    v.Add(c + new Vector3(-w * 0.5f, 0f, 0.1f));
                    u.Add(new Vector2(0f, vv)); u.Add(new Vector2(1f, vv));
                    u.Add(new Vector2(1.4f, vv)); u.Add(new Vector2(2.4f, vv));
                }
                // Side faces are built the same way as in Leg: four corners per section, joined to
                // the next section around the loop.
                for (int s = 0; s < n; s++) for (int e = 0; e < 4; e++) {
                    int a = s * 4 + e, b = s * 4 + (e + 1) % 4, a2 = a + 4, b2 = b + 4;
                    t.AddRange(new[] { a, a2, b, b, a2, b2 });
                }
                int bot = (n + 1) * 4;
                t.AddRange(new[] { 0, 2, 1, 0, 3, 2 });
                t.AddRange(new[] { bot, bot + 1, bot + 2, bot, bot + 2, bot + 3 });
                slabMesh = new Mesh { name = "PainGedoLegSlab" };
                slabMesh.SetVertices(v); slabMesh.SetUVs(0, u); slabMesh.SetTriangles(t, 0);
                slabMesh.RecalculateNormals(); slabMesh.RecalculateBounds();
                return slabMesh;
            }
        }

        /// <summary>
        /// Stretches a cylinder from a to b, with d as its diameter. Example: a = (0, 0, 0) and b =
        /// (0, 1, 0) give a midpoint of (0, 0.5, 0) and a y scale of 0.5, which is 1 unit on the
        /// 2-unit primitive. FromToRotation then turns the cylinder's up axis onto the a-to-b
        /// direction.
        /// </summary>
        private void Bar(Vector3 a, Vector3 b, float d, Material mat)
        {
            Vector3 mid = (a + b) * 0.5f;
            Transform t = Prim(PrimitiveType.Cylinder, mid, new Vector3(d, (b - a).magnitude * 0.5f, d), mat).transform;
            t.localRotation = Quaternion.FromToRotation(Vector3.up, (b - a).normalized);
        }

        /// <summary>
        /// Places a shared mesh and a shared material under the root with a root-local pose. The
        /// object is named after the mesh, and no collider is added.
        /// </summary>
        private GameObject MeshAt(Mesh m, Material mat, Vector3 p, Vector3 euler, Vector3 s)
        {
            var go = new GameObject(m.name);
            go.transform.SetParent(root, false);
            go.transform.localPosition = p;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = s;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // Stone: four octaves of smoothed value noise with darker random-walk cracks.
        static Texture2D slabTex;
        /// <summary>
        /// Cached like the other textures, with seed 21. Four octaves of tileable value noise use
        /// grids of 4, 8, 16 and 32 cells. Their amplitudes add up to 1, so the summed height h
        /// stays within 0 to 1.
        /// </summary>
        private static Texture2D SlabTex
        {
            get
            {
                if (slabTex) return slabTex;
                Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Repeat;
                slabTex = t;
                var px = new Color[256 * 256];
                System.Random r = new System.Random(21);
                // Each octave has twice the cells of the one before, so it adds finer detail at a
                // smaller amplitude.
                int[] board = { 4, 8, 16, 32 };
                float[] amp = { 0.45f, 0.28f, 0.17f, 0.1f };
                float[][] grid = new float[4][];
                for (int o = 0; o < 4; o++) {
                    grid[o] = new float[board[o] * board[o]];
                    for (int i = 0; i < grid[o].Length; i++) grid[o][i] = (float)r.NextDouble();
                }
                // crack lines, 9 random walks
                var crack = new float[256 * 256];
                for (int s = 0; s < 9; s++) {
                    // Each crack starts at a random pixel and heading, then walks 60 to 199 steps
                    // of 1.3 px. At each step the heading turns by up to ±0.35 rad.
                    float x = r.Next(256), y = r.Next(256), a = (float)r.NextDouble() * 6.28f;
                    int len = 60 + r.Next(140);
                    for (int i = 0; i < len; i++) {
                        a += ((float)r.NextDouble() - 0.5f) * 0.7f;
                        x += Mathf.Cos(a) * 1.3f; y += Mathf.Sin(a) * 1.3f;
                        // The double modulo wraps negative coordinates as well. For example, x =
                        // -3.4 truncates to -3, and (-3 % 256 + 256) % 256 gives 253. Wrapping
                        // keeps the texture seamless.
                        int ix = ((int)x % 256 + 256) % 256, iy = ((int)y % 256 + 256) % 256;
                        crack[iy * 256 + ix] = 1f;
                        // The pixel to the right is raised to at least 0.5. This widens the crack
                        // without lowering a pixel that is already a full crack.
                        crack[iy * 256 + (ix + 1) % 256] = Mathf.Max(crack[iy * 256 + (ix + 1) % 256], 0.5f);
                    }
                }
                for (int ty = 0; ty < 256; ty++) for (int tx = 0; tx < 256; tx++) {
                    float h = 0f;
                    for (int o = 0; o < 4; o++) {
                        float fx = tx / 256f * board[o], fy = ty / 256f * board[o];
                        int ix = (int)fx, iy = (int)fy;
                        // SmoothStep eases the blend between grid values, which hides the cell
                        // edges.
                        float ux = Mathf.SmoothStep(0f, 1f, fx - ix), uy = Mathf.SmoothStep(0f, 1f, fy - iy);
                        // x1 and y1 wrap to 0 at the last cell, so each octave tiles across the
                        // 256-pixel edge.
                        int bn = board[o], x1 = (ix + 1) % bn, y1 = (iy + 1) % bn;
                        ix %= bn; iy %= bn;
                        float[] g = grid[o];
                        h += amp[o] * Mathf.Lerp(Mathf.Lerp(g[iy * bn + ix], g[iy * bn + x1], ux),
                                                  Mathf.Lerp(g[y1 * bn + ix], g[y1 * bn + x1], ux), uy);
                    }
                    // Maps h from 0..1 to a brightness of 0.31 to 1.01.
                    float v = (0.66f + 0.70f * (h - 0.5f));
                    // Crack pixels are darkened by 62% when Detail is on and by 28% otherwise.
                    // This is fixed when the texture is first built.
                    v *= 1f - (Detail ? 0.62f : 0.28f) * crack[ty * 256 + tx];
                    px[ty * 256 + tx] = new Color(v, v * 0.975f, v * 0.945f, 1f);
                }
                t.SetPixels(px); t.Apply(true);
                t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
                return t;
            }
        }

        // Builds the cached textures and meshes ahead of time.
        public static void Prewarm()
        {
            // Reads each cached getter once so the textures and meshes exist before a chamber
            // needs them. The local variables are discarded.
            var w = WoodTex; var s = SlabTex; var p = PodTex;
            var d = Drum; var l = Slab;
        }

        /// <summary>
        /// Same as Lit, but also sets the main texture and its tiling. A null texture leaves the
        /// material untextured.
        /// </summary>
        private static Material LitT(Texture tex, Color c, Vector2 tiling, float spec = 0.08f)
        {
            Material m = Lit(c, spec);
            m.mainTexture = tex; m.mainTextureScale = tiling;
            return m;
        }

        /// <summary>
        /// Builds the whole scene under root in root-local units, then records every light for the
        /// close-shot dimming. Later steps reuse values set by earlier ones (rimY, then chestY,
        /// shoulderY and backZ, then rods, cables, lights and the camera targets), so the order of
        /// steps matters. The rocks, the pebbles and chains, and AddDetail each sit in their own
        /// try block, so a failure there skips only that group.
        /// </summary>
        private void Build()
        {
            // The drum is given this size on every build. rimY becomes 0.12 + 1.45 = 1.57.
            DrumR = 0.66f; DrumH = 1.45f;
            Material wood = Rigs.Mat("Storm_3ngtspl1_meteo01_0.png");
            // caveTex is null when Rigs.Mat returns no material. The wall, floor and pebble
            // materials then have no texture.
            Texture caveTex = wood ? wood.mainTexture : null;
            Material diag = LitT(caveTex, new Color(0.27f, 0.29f, 0.27f), new Vector2(6, 6));
            Material vert = LitT(caveTex, new Color(0.23f, 0.25f, 0.23f), new Vector2(5, 3));
            Material stone = LitT(SlabTex, Detail ? new Color(0.25f, 0.265f, 0.275f) : new Color(0.36f, 0.345f, 0.325f), new Vector2(1f, 1.9f));
            Material stoneWarm = LitT(SlabTex, new Color(0.30f, 0.29f, 0.275f), new Vector2(2.2f, 0.6f));
            Material stoneDark = LitT(SlabTex, new Color(0.21f, 0.20f, 0.19f), new Vector2(2.2f, 0.6f));
            Material woodDark = Lit(new Color(0.17f, 0.165f, 0.16f), 0.55f);
            Material iron2 = Lit(new Color(0.075f, 0.072f, 0.07f), 0.45f);
            Material ironMat = Lit(new Color(0.03f, 0.028f, 0.027f), 0.35f);
            // The drum uses the striped PodTex in detail mode, and a darker, tighter-tiled SlabTex
            // otherwise.
            Material drum = Detail ? LitT(PodTex, new Color(1, 1, 1), new Vector2(1f, 1.1f), 0.20f)
                : LitT(SlabTex, new Color(0.20f, 0.185f, 0.175f), new Vector2(3f, 1.2f), 0.3f);

            // floor and three walls
            Prim(PrimitiveType.Cube, new Vector3(0, -0.1f, 0), new Vector3(30, 0.2f, 30), diag);
            // The floor's top face is at y = 0. The walls stand at z = 6.8 and x = ±7.5. The -z
            // side, where the cameras sit, has no wall.
            Prim(PrimitiveType.Cube, new Vector3(0, 8f, 6.8f), new Vector3(30, 16, 0.4f), vert);
            Prim(PrimitiveType.Cube, new Vector3(-7.5f, 8, 0), new Vector3(0.4f, 16, 30), vert);
            Prim(PrimitiveType.Cube, new Vector3(7.5f, 8, 0), new Vector3(0.4f, 16, 30), vert);

            // rock chunks scattered on the walls behind the drum
            try {
                // If RockKit.Chunks is empty, rnd.Next(0) returns 0 and chunks[0] throws. The
                // catch below then skips all the rocks.
                Mesh[] chunks = RockKit.Chunks;
                System.Random rnd = new System.Random(9);
                for (int i = 0; i < 22; i++) {
                    float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    float r = 5.2f + (float)rnd.NextDouble() * 1.6f;
                    // Candidates lie on an ellipse with radius 5.2 to 6.8. z is scaled by 0.9 and
                    // shifted by 1.2, so most of the ring lies toward the back.
                    Vector3 p = new Vector3(Mathf.Cos(a) * r, (float)rnd.NextDouble() * 4.5f, Mathf.Sin(a) * r * 0.9f + 1.2f);
                    // Only candidates with z >= 0.5 are kept. The random mesh, rotation and scale
                    // are drawn only for kept candidates, so the random sequence depends on this
                    // filter, and changing it reshuffles every later rock.
                    if (p.z >= 0.5f)
                        MeshAt(chunks[rnd.Next(chunks.Length)], vert, p, new Vector3(rnd.Next(360), rnd.Next(360), rnd.Next(360)), Vector3.one * (1.2f + (float)rnd.NextDouble() * 2.2f));
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning("PAIN_CHAMBER rocks " + e.Message);
            }

            // Gedo's drum, 0.12 above the floor, with iron rings at top and base
            rimY = 0.12f + DrumH;
            // The unit-height drum mesh, scaled to 0.66 wide and 1.45 tall, with its base 0.12
            // above the floor.
            MeshAt(Drum, drum, new Vector3(0, 0.12f, DrumZ), Vector3.zero, new Vector3(DrumR, DrumH, DrumR));
            // A cylinder scaled 2r wide has radius r. With 2.1, the top ring's radius is 0.66 *
            // 0.818 * 1.05 ≈ 0.57, just outside the drum's 0.54. The y scale of 0.06 makes the
            // ring 0.12 tall.
            Prim(PrimitiveType.Cylinder, new Vector3(0, rimY - 0.04f, DrumZ), new Vector3(DrumR * PodR(1f) * 2.1f, 0.06f, DrumR * PodR(1f) * 2.1f), iron2);
            Prim(PrimitiveType.Cylinder, new Vector3(0, 0.06f, DrumZ), new Vector3(DrumR * PodR(0f) * 2.2f, 0.07f, DrumR * PodR(0f) * 2.2f), iron2);

            // upper chest, shoulder height and back line; refined from the bones below
            chestY = rimY + 0.55f;
            // These are fallbacks for when the model or its bones are missing: chestY 2.12,
            // shoulderY 2.32, backZ 0.55.
            shoulderY = rimY + 0.75f;
            backZ = DrumZ + 0.2f;
            // The model is optional. Without it, nagato and head stay null, and LateUpdate skips
            // all posing and uses the fallback face point.
            if (Media.HasModel("NagatoG"))
            {
                nagato = Rigs.Instantiate(root, "NagatoG").transform;
                nagato.gameObject.SetActive(true);
                nagato.localScale = Vector3.one * NagatoScale;
                // A 180° yaw turns the model to face -z, toward the camera side. Because the root
                // is not rotated, nagato.forward is world -z in LateUpdate.
                nagato.localRotation = Quaternion.Euler(0, 180, 0);
                nagato.localPosition = new Vector3(0, 0, DrumZ + 0.02f);
                foreach (var t in nagato.GetComponentsInChildren<Transform>(true))
                {
                    // Keys are the part of the name after the first space. For example, a
                    // transform named "abc l thigh" is stored as "l thigh". Names with no space,
                    // or with a space as the first character, are skipped.
                    int i = t.name.IndexOf(' ');
                    if (i <= 0) continue;
                    var k = t.name.Substring(i + 1);
                    // The first transform found for a key wins, and later duplicates are ignored.
                    // Rest rotation and position are stored here, before any posing.
                    if (!bones.ContainsKey(k)) { bones[k] = t; rest[k] = t.localRotation; restP[k] = t.localPosition; }
                }
                // seat the pelvis just above the rim
                if (bones.TryGetValue("pelvis", out Transform pel))
                    nagato.position += Vector3.up * (Origin.y + rimY + 0.06f - pel.position.y);
                if (bones.TryGetValue("l upperarm", out Transform lu) && bones.TryGetValue("r upperarm", out Transform ru))
                    shoulderY = (lu.position.y + ru.position.y) * 0.5f - Origin.y;
                if (bones.TryGetValue("spine1", out Transform ch)) chestY = ch.position.y - Origin.y + 0.12f;
                if (bones.TryGetValue("spine1", out Transform bk)) backZ = bk.position.z - Origin.z + 0.14f;
                bones.TryGetValue("head", out head);
                // sealAnim may be null, or may lack "ngt_seal". LateUpdate then uses the
                // folded-arm pose instead of sampling the clip.
                sealAnim = nagato.GetComponent<Animation>();
                Plugin.Log.LogInfo("PAIN_CHAMBER nagato seal clip=" + (sealAnim && sealAnim["ngt_seal"] != null) +
                    " rim=" + rimY.ToString("0.00") + " chest=" + chestY.ToString("0.00") +
                    " shoulders=" + shoulderY.ToString("0.00") + " backZ=" + backZ.ToString("0.00"));
            }
            // Set whether or not the model loaded.
            SeatY = rimY - 0.52f;

            // chair-legs: a stone slab per leg on a stone base, with an iron
            // socket at its anchor and a chain back to the drum
            foreach (int side in new[] { -1, 1 }) foreach (int f in new[] { -1, 1 }) {
                // rr = 0.66 * 1.3 = 0.858, so ip.x = ±1.658. f places each side's pair at DrumZ ±
                // 0.42.
                float rr = DrumR * 1.3f;
                Vector3 ip = new Vector3(side * (rr + 0.8f), 0.22f, DrumZ + f * 0.42f);
                // Yaw is 0 on the right and 180 on the left. The f * side * 14 term splays the
                // front and back legs apart by ±14°. A roll of 20° tilts each slab.
                float y = (side > 0 ? 0f : 180f) + f * side * 14f;
                var legTr = MeshAt(Slab, stone, ip, new Vector3(0, y, 20), Vector3.one).transform;
                legT.Add(legTr);
                Prim(PrimitiveType.Cube, new Vector3(ip.x + side * 0.05f, 0.11f,
                    ip.z), new Vector3(0.74f, 0.22f, 0.5f), stoneDark, new Vector3(0, y, 0));
                // The anchor is taken in the rotated slab's local space, moved to world space,
                // then back into root-local space for Prim.
                Vector3 anchor = legTr.TransformPoint(new Vector3(0.2f, 1f, 0));
                Vector3 topP = root.InverseTransformPoint(anchor);
                Prim(PrimitiveType.Cylinder, topP, new Vector3(0.25f, 0.2f, 0.25f), woodDark, new Vector3(0, y, 110));
                Prim(PrimitiveType.Cylinder, topP, new Vector3(0.3f, 0.04f, 0.3f), iron2, new Vector3(0, y, 110));
                // The chain starts on the drum side, just inside rr, and 0.12 above the anchor.
                Vector3 chainBottom = new Vector3(side * (rr - 0.04f), topP.y + 0.12f, DrumZ + f * 0.32f);
                Bar(chainBottom, topP, 0.15f, woodDark);
                Vector3 dir = (topP - chainBottom).normalized;
                // Three collars sit at 1/4, 2/4 and 3/4 along the chain. Each is 0.04 long and
                // wider than the 0.15 rod.
                for (int l = 1; l <= 3; l++) {
                    Vector3 lp = Vector3.Lerp(chainBottom, topP, l / 4f);
                    Bar(lp - dir * 0.02f, lp + dir * 0.02f, 0.19f, iron2);
                }
            }

            Material shoulder = Lit(new Color(0.14f, 0.135f, 0.13f), 0.75f);
            Material shoulderTop = Lit(new Color(0.06f, 0.058f, 0.056f), 0.5f);
            foreach (int side in new[] { -1, 1 }) {
                // An empty pivot for each sleeve.
                var p = new GameObject("sleeve" + side).transform;
                p.SetParent(root, false);
                p.localPosition = new Vector3(side * 0.36f, rimY + 0.1f, DrumZ + 0.02f);
                // Prim places each piece at a root-local position offset from the pivot.
                // Reparenting with worldPositionStays true keeps those offsets, so the whole
                // sleeve moves when LateUpdate repositions the pivot.
                Prim(PrimitiveType.Cylinder, p.localPosition + Vector3.down * 0.36f,
                    new Vector3(0.29f, 0.45f, 0.29f), shoulder).transform.SetParent(p, true);
                Prim(PrimitiveType.Cylinder, p.localPosition + Vector3.up * 0.08f,
                    new Vector3(0.34f, 0.04f, 0.34f), shoulderTop).transform.SetParent(p, true);
                // Four thin bands, spaced 0.2 apart down the sleeve.
                for (int i = 0; i < 4; i++)
                    Prim(PrimitiveType.Cylinder, p.localPosition + Vector3.up * (-0.1f - i * 0.2f),
                        new Vector3(0.31f, 0.035f, 0.31f), shoulderTop).transform.SetParent(p, true);
                // LateUpdate moves these pivots to the hands.
                if (side < 0) sleeveL = p; else sleeveR = p;
            }

            // Shoulder beam across the back, a rail behind it, and wires from
            // the beam down to the drum rim.
            Vector3 bar0 = new Vector3(0, shoulderY + 0.02f, backZ + 0.34f);
            // Three stacked cubes of slightly different size form the beam's profile. A warmer
            // face sits 0.04 toward the camera.
            Prim(PrimitiveType.Cube, bar0, new Vector3(3.5f, 0.66f, 0.3f), stoneDark);
            Prim(PrimitiveType.Cube, bar0, new Vector3(3.34f, 0.82f, 0.3f), stoneDark);
            Prim(PrimitiveType.Cube, bar0 + Vector3.back * 0.04f, new Vector3(3.36f, 0.68f, 0.3f), stoneWarm);
            // A lighter rail behind the beam, 0.24 farther back.
            Vector3 barG = new Vector3(0.08f, shoulderY + 0.06f, backZ + 0.58f);
            Prim(PrimitiveType.Cube, barG, new Vector3(3.2f, 0.66f, 0.14f), LitT(SlabTex, new Color(0.36f, 0.33f, 0.30f), new Vector2(2.2f, 0.6f)));
            // Each pair gives a hook x on the beam and a target x on the drum rim, mirrored left
            // and right.
            foreach (var s in new[] { (-1.25f, -0.42f), (-0.75f, -0.2f), (0.75f, 0.2f), (1.25f, 0.42f) }) {
                Vector3 hook = new Vector3(s.Item1, shoulderY - 0.36f, backZ + 0.3f);
                Vector3 drumPt = new Vector3(s.Item2, rimY - 0.02f, DrumZ + DrumR * 0.55f);
                // The Bezier control point sits 0.35 below the midpoint and 0.1 forward, which
                // makes the wire sag.
                Vector3 mid = (hook + drumPt) * 0.5f + Vector3.down * 0.35f + Vector3.forward * 0.1f;
                // wire as short links along a quadratic curve
                Vector3 prev = hook;
                // Seven segments. Each cylinder spans from the previous point to the next, with a
                // y scale of half the segment length.
                for (int k = 1; k <= 7; k++) {
                    float t = k / 7f;
                    Vector3 pt = (1 - t) * (1 - t) * hook + 2 * (1 - t) * t * mid + t * t * drumPt;
                    Vector3 c = (prev + pt) * 0.5f;
                    Prim(PrimitiveType.Cylinder, c, new Vector3(0.032f, (pt - prev).magnitude * 0.5f, 0.032f), ironMat).transform.localRotation =
                        Quaternion.FromToRotation(Vector3.up, pt - prev);
                    prev = pt;
                }
            }

            // Rods fanned out from the back, each with a glow quad and a tip marker.
            Mesh rodMesh = null;
            Material rodSrc = null;
            // With no "Receiver" model, rodSrc stays null, and each rod becomes a plain cylinder.
            if (Media.HasModel("Receiver")) rodMesh = Rigs.PropMesh("Receiver", 0, out rodSrc);
            // A copy of the source material, so the colour and specular changes below do not touch
            // it.
            Material rodMat = rodSrc ? new Material(rodSrc) : Lit(new Color(0.14f, 0.13f, 0.14f), 0.5f);
            rodMat.color = new Color(0.32f, 0.31f, 0.32f);
            if (rodMat.HasProperty("_SpecularStrength")) rodMat.SetFloat("_SpecularStrength", 0.55f);
            for (int ms = 0; ms < 13; ms++) {
                // The rods spread evenly from -46° to 46°, plus a jitter of (ms * 7 % 5 - 2) *
                // 1.5, which is between -3° and +3°. ms = 0 gives -49°, ms = 1 gives about -38.3°,
                // and ms = 6 gives 0°.
                float angle = Mathf.Lerp(-46f, 46f, ms / 12f) + (ms * 7 % 5 - 2) * 1.5f;
                Transform rod = new GameObject("rod" + ms).transform;
                rod.SetParent(root, false);
                // centre is 1 for the middle rod and about 0 at the edges; a jittered edge rod can
                // go slightly negative, for example -0.065 at -49°.
                float centre = 1f - Mathf.Abs(angle) / 46f;
                // Middle rods sit higher. ms % 3 staggers heights in steps of 0.04, and the tilt
                // below in steps of 6°.
                rod.localPosition = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad) * 0.16f, chestY + 0.02f + centre * 0.12f + ms % 3 * 0.04f, backZ - 0.02f);
                rod.localRotation = Quaternion.Euler(10f + ms % 3 * 6f, 0, -angle);
                // Length is 1.55 plus up to 0.7 toward the centre, plus 0.25 for odd rods. For ms
                // = 6 this is 2.25.
                float len = 1.55f + centre * 0.7f + ms % 2 * 0.25f;
                if (rodMesh) {
                    var meshGo = new GameObject("mesh");
                    meshGo.transform.SetParent(rod, false);
                    meshGo.AddComponent<MeshFilter>().sharedMesh = rodMesh;
                    meshGo.AddComponent<MeshRenderer>().sharedMaterial = rodMat;
                    // The prop mesh is scaled by 6 across and by 1.45 * len along the rod.
                    meshGo.transform.localScale = new Vector3(6f, len * 1.45f, 6f);
                } else {
                    GameObject stick = Prim(PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.07f, len * 0.5f, 0.07f), rodMat);
                    stick.transform.SetParent(rod, false);
                    stick.transform.localPosition = Vector3.up * len * 0.5f;
                }
                // Each rod gets its own glow material, so LateUpdate can set a different flicker
                // phase per rod.
                Material glow = Fx.Additive(Fx.Soft);
                // Alpha starts at 0, so the glow stays hidden until LateUpdate raises it after the
                // cast.
                glow.SetColor("_TintColor", new Color(0.6f, 0.35f, 1f, 0f));
                rodGlow.Add(glow);
                GameObject quad = Fx.Quad(rod, glow, "glow");
                quad.transform.localPosition = new Vector3(0, len * 0.5f, 0);
                quad.transform.localScale = new Vector3(0.12f, len, 1f);
                Transform tip = new GameObject("tip").transform;
                tip.SetParent(rod, false);
                // A marker at the rod's far end, length len along its local up axis.
                tip.localPosition = new Vector3(0, len, 0);
                rodTips.Add(tip);
            }

            // Spiral Fissure: a red crack on the floor in front of the drum, with its own lights
            Material fisMat = Fx.Additive(CrackTex.Tex);
            // Alpha 0 hides the crack until the fissure ramp in LateUpdate raises it.
            fisMat.SetColor("_TintColor", new Color(1f, 0.15f, 0.08f, 0f));
            fissureMats.Add(fisMat);
            GameObject fq = Fx.Quad(root, fisMat, "fissure");
            fq.transform.localPosition = new Vector3(0, 0.02f, DrumZ - 0.6f);
            // Rotated 90° about x to lie flat. It sits just above the floor, 0.6 in front of the
            // drum's centre line.
            fq.transform.localRotation = Quaternion.Euler(90, 0, 0);
            fq.transform.localScale = new Vector3(7f, 7f, 1f);
            for (int i = 0; i < 3; i++) {
                Light fl = new GameObject("fissureLight").AddComponent<Light>();
                fl.transform.SetParent(root, false);
                // Three lights, at x = -1.6, 0 and 1.6. The middle one sits 0.6 farther back than
                // the outer two.
                fl.transform.localPosition = new Vector3(-1.6f + i * 1.6f, 0.15f, DrumZ - 1.8f + i % 2 * 0.6f);
                fl.type = LightType.Point;
                fl.range = 5f;
                // Starts dark. LateUpdate sets the intensity from the fissure ramp each frame.
                fl.intensity = 0f;
                fl.color = new Color(1f, 0.18f, 0.1f);
                fissure.Add(fl);
            }

            // light shafts from above
            Material shaftMat = Fx.Additive(Fx.Soft);
            // Low alpha keeps the shafts faint.
            shaftMat.SetColor("_TintColor", new Color(0.55f, 0.6f, 0.7f, 0.035f));
            for (int i = 0; i < 2; i++) {
                GameObject sq = Fx.Quad(root, shaftMat, "shaft" + i);
                sq.transform.localPosition = new Vector3(0.1f, rimY + 3.2f, DrumZ - 0.9f);
                // Two quads at yaws of 20° and 110°, crossed so the shaft reads from several
                // directions.
                sq.transform.localRotation = Quaternion.Euler(-14f, i * 90f + 20f, 0);
                sq.transform.localScale = new Vector3(1.6f, 7f, 1f);
            }

            key = new GameObject("key").AddComponent<Light>();
            key.transform.SetParent(root, false);
            // A spot in front of the model and above the rim, aimed at chest height on the drum
            // axis. Its build intensity becomes keyI0.
            key.transform.localPosition = new Vector3(0.5f, rimY + 3.4f, -2.4f);
            key.type = LightType.Spot;
            key.spotAngle = 22f;
            key.range = 12f;
            key.intensity = 5.2f;
            key.color = new Color(1f, 0.84f, 0.66f);
            key.transform.LookAt(root.position + new Vector3(0, chestY, DrumZ));

            under = new GameObject("under").AddComponent<Light>();
            under.transform.SetParent(root, false);
            under.transform.localPosition = new Vector3(0, 0.4f, -1.6f);
            under.type = LightType.Point;
            under.range = 5f;
            // LateUpdate replaces this build value each frame, starting from 0.6.
            under.intensity = 0.5f;
            under.color = new Color(0.85f, 0.25f, 0.18f);

            Light fill = new GameObject("fill").AddComponent<Light>();
            fill.transform.SetParent(root, false);
            fill.transform.localPosition = new Vector3(-2.4f, 3f, -4f);
            fill.type = LightType.Point;
            fill.range = 14f;
            fill.intensity = 0.8f;
            fill.color = new Color(0.55f, 0.6f, 0.7f);

            Light gateFill = new GameObject("gateFill").AddComponent<Light>();
            gateFill.transform.SetParent(root, false);
            gateFill.transform.localPosition = new Vector3(2.6f, rimY + 0.6f, DrumZ - 2.2f);
            gateFill.type = LightType.Point;
            gateFill.range = 10f;
            // Its colour is assigned further down, after crownRim is created.
            gateFill.intensity = 4.5f;

            Light gateCamFill = new GameObject("gateCamFill").AddComponent<Light>();
            gateCamFill.transform.SetParent(root, false);
            gateCamFill.transform.localPosition = new Vector3(2.4f, 1.6f, -2.6f);
            gateCamFill.type = LightType.Point;
            gateCamFill.range = 7f;
            gateCamFill.intensity = 2.6f;
            gateCamFill.color = new Color(0.62f, 0.68f, 0.82f);

            // Two wall washes near the back wall, one on each side.
            foreach (float x in new[] { -2.6f, 2.6f }) {
                Light ww = new GameObject("wallWash").AddComponent<Light>();
                ww.transform.SetParent(root, false);
                ww.transform.localPosition = new Vector3(x, 4.2f, 4.6f);
                ww.type = LightType.Point;
                ww.range = 9f;
                ww.intensity = 3.4f;
                ww.color = new Color(0.5f, 0.6f, 0.55f);
            }

            // Eight cave-wall glows, all at WallGlow intensity.
            foreach (Vector3 cp in new[] {
                new Vector3(-5.6f, 2.4f, 1.2f), new Vector3(5.6f, 2.4f, 1.2f), new Vector3(0, 3.2f, 5.6f),
                new Vector3(-4.2f, 1.6f, 4.4f), new Vector3(4.2f, 1.6f, 4.4f), new Vector3(-3.6f, 0.5f, -2.4f),
                new Vector3(3.6f, 0.5f, -2.4f), new Vector3(0, 7.5f, 3f) }) {
                Light cw = new GameObject("caveWall").AddComponent<Light>();
                cw.transform.SetParent(root, false);
                cw.transform.localPosition = cp;
                cw.type = LightType.Point;
                cw.range = 6.5f;
                cw.intensity = WallGlow;
                cw.color = new Color(0.42f, 0.52f, 0.46f);
            }

            Light crownRim = new GameObject("crownRim").AddComponent<Light>();
            crownRim.transform.SetParent(root, false);
            crownRim.transform.localPosition = new Vector3(0.4f, shoulderY + 2.2f, backZ + 1.6f);
            crownRim.type = LightType.Point;
            crownRim.range = 5.5f;
            crownRim.intensity = 3.4f;
            crownRim.color = new Color(0.7f, 0.78f, 0.95f);
            // Sets gateFill's colour, which was left at the Light default when it was created.
            gateFill.color = new Color(0.6f, 0.66f, 0.8f);

            Light coolKey = new GameObject("coolKey").AddComponent<Light>();
            coolKey.transform.SetParent(root, false);
            coolKey.transform.localPosition = new Vector3(-2.3f, rimY + 1.2f, DrumZ - 2.1f);
            coolKey.type = LightType.Point;
            coolKey.range = 11f;
            coolKey.intensity = 2.6f;
            coolKey.color = new Color(0.62f, 0.7f, 0.85f);

            faceL = new GameObject("faceFill").AddComponent<Light>();
            faceL.transform.SetParent(root, false);
            // A small face fill in front of the chest. Its build intensity becomes faceI0.
            faceL.transform.localPosition = new Vector3(0.35f, chestY + 0.15f, DrumZ - 1.3f);
            faceL.type = LightType.Point;
            faceL.range = 3.2f;
            faceL.intensity = 0.7f;
            faceL.color = new Color(1f, 0.82f, 0.68f);
            // Overrides the colour fill received when it was created.
            fill.color = new Color(0.42f, 0.4f, 0.38f);

            rim = new GameObject("rim").AddComponent<Light>();
            rim.transform.SetParent(root, false);
            rim.transform.localPosition = new Vector3(-1.3f, shoulderY + 0.9f, backZ + 1.3f);
            rim.type = LightType.Point;
            rim.range = 5.5f;
            rim.intensity = 2.2f;
            rim.color = new Color(0.62f, 0.74f, 1f);

            Light rim2 = new GameObject("rim2").AddComponent<Light>();
            rim2.transform.SetParent(root, false);
            rim2.transform.localPosition = new Vector3(1.5f, shoulderY + 0.5f, backZ + 1.1f);
            rim2.type = LightType.Point;
            rim2.range = 5f;
            rim2.intensity = 1.3f;
            rim2.color = new Color(0.62f, 0.74f, 1f);

            // key, coolKey and shaft cast soft shadows. closeKey, added later, casts hard ones.
            key.shadows = LightShadows.Soft;
            key.shadowStrength = 0.88f;
            key.shadowBias = 0.02f;
            key.shadowNormalBias = 0.25f;
            coolKey.shadows = LightShadows.Soft;
            coolKey.shadowStrength = 0.7f;
            coolKey.shadowBias = 0.03f;

            Light shaft = new GameObject("shaft").AddComponent<Light>();
            shaft.transform.SetParent(root, false);
            shaft.transform.localPosition = new Vector3(0.3f, rimY + 6.5f, DrumZ + 1.4f);
            shaft.type = LightType.Spot;
            shaft.spotAngle = 30f;
            shaft.range = 14f;
            shaft.intensity = 5.4f;
            shaft.color = new Color(0.74f, 0.8f, 0.78f);
            shaft.shadows = LightShadows.Soft;
            shaft.shadowStrength = 0.92f;
            // Points the overhead spot at the floor just in front of the drum.
            shaft.transform.LookAt(root.position + new Vector3(0, 0.2f, DrumZ - 0.9f));

            // pebbles around the drum and chains hanging from the ceiling
            try {
                // An empty RockKit.Chunks makes chunks[0] throw, and the catch then skips both the
                // pebbles and the ceiling chains.
                Mesh[] chunks = RockKit.Chunks;
                System.Random rnd = new System.Random(17);
                Material pebble = LitT(caveTex, new Color(0.24f, 0.235f, 0.24f), new Vector2(1f, 1f));
                for (int i = 0; i < 26; i++) {
                    float a = (float)rnd.NextDouble() * Mathf.PI * 2f;
                    // Pebbles fall in a ring 1.5 times the drum radius out, plus up to 2.4 more.
                    float r = DrumR * 1.5f + (float)rnd.NextDouble() * 2.4f;
                    Vector3 p = new Vector3(Mathf.Cos(a) * r, 0.02f, DrumZ + Mathf.Sin(a) * r);
                    // Every third pebble uses the wall material. The first eight can grow up to
                    // 0.43, the rest only up to 0.24.
                    MeshAt(chunks[rnd.Next(chunks.Length)], i % 3 == 0 ? vert : pebble, p,
                        new Vector3(rnd.Next(360), rnd.Next(360), rnd.Next(360)),
                        Vector3.one * (0.08f + (float)rnd.NextDouble() * (i < 8 ? 0.35f : 0.16f)));
                }
                for (int i = 0; i < 7; i++) {
                    // Seven chains spaced about 0.85 apart from x = -2.6, behind the back line,
                    // hanging from y = 9.
                    float x = -2.6f + i * 0.85f + (float)rnd.NextDouble() * 0.3f;
                    float z = backZ + 1.1f + (float)rnd.NextDouble() * 1.6f;
                    float len = 2.2f + (float)rnd.NextDouble() * 2.6f;
                    Vector3 top = new Vector3(x, 9f, z);
                    Transform hangTr = new GameObject("hang" + i).transform;
                    hangTr.SetParent(root, false);
                    hangTr.localPosition = top;
                    hang.Add(hangTr);
                    // One link every 0.14. For example, len = 2.8 gives 20 links.
                    int links = Mathf.RoundToInt(len / 0.14f);
                    for (int j = 0; j < links; j++) {
                        // Even chains get thicker iron2 links, each turned 90° from the one above.
                        // Odd chains get thinner ironMat links.
                        float lw = i % 2 == 0 ? 0.045f : 0.028f;
                        GameObject link = Prim(PrimitiveType.Cylinder, top + Vector3.down * (j * 0.14f + 0.07f),
                            new Vector3(lw, 0.06f, lw), i % 2 == 0 ? iron2 : ironMat);
                        // Reparenting keeps each link's world pose. The sway applied to hangTr
                        // then swings the whole chain about its top.
                        link.transform.SetParent(hangTr, true);
                        if (i % 2 == 0) link.transform.localRotation = Quaternion.Euler(0, j * 90f, 0);
                    }
                }
            } catch (Exception e) {
                Plugin.Log.LogWarning("PAIN_CHAMBER detail " + e.Message);
            }

            // close-shot key, driven in LateUpdate
            closeKey = new GameObject("closeKey").AddComponent<Light>();
            // Placed and aimed at the head every frame in LateUpdate, and lit only during the
            // close shot.
            closeKey.transform.SetParent(root, false);
            closeKey.type = LightType.Spot;
            closeKey.spotAngle = 30f;
            closeKey.range = 6f;
            closeKey.intensity = 0f;
            closeKey.color = new Color(1f, 0.9f, 0.78f);
            closeKey.shadows = LightShadows.Hard;
            closeKey.shadowStrength = 1f;
            closeKey.shadowBias = 0.01f;
            closeKey.shadowNormalBias = 0.1f;
            // Baselines for the close-shot scaling, read after every light's build intensity is
            // set.
            keyI0 = key.intensity;
            faceI0 = faceL ? faceL.intensity : 0f;

            // darken the robe materials (not the eyes) for the dim chamber
            if (nagato && RobeDark < 1f) {
                foreach (Renderer rend in nagato.GetComponentsInChildren<Renderer>(true)) {
                    // Renderer.materials returns instances owned by this renderer. The edited
                    // array is written back so the change sticks.
                    Material[] mats = rend.materials;
                    foreach (Material mat in mats) {
                        // Skips any material whose name contains "eye", in any letter case.
                        if (!mat || mat.name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        // Multiplies only the RGB channels; alpha keeps its factor of 1.
                        if (mat.HasProperty("_Color"))
                            mat.color = mat.color * new Color(RobeDark, RobeDark, RobeDark, 1f);
                        Plugin.Log.LogInfo("PAIN_CHAMBER nagato mat " + rend.name + " " + mat.name + " shader=" + mat.shader.name +
                            " color=" + (mat.HasProperty("_Color") ? mat.color.ToString() : "-"));
                    }
                    rend.materials = mats;
                }
            }

            // Every light under the root except closeKey is recorded, including the three fissure
            // lights, which have intensity 0 at this point.
            foreach (Light lt in root.GetComponentsInChildren<Light>(true)) {
                if (lt != closeKey) { allL.Add(lt); allI.Add(lt.intensity); }
            }

            // Runs after allL is filled. AddDetail adds no lights, so this order changes nothing.
            if (Detail) {
                try {
                    AddDetail(iron2, woodDark, ironMat);
                } catch (Exception e) {
                    Plugin.Log.LogWarning("PAIN_CHAMBER detail07 " + e.Message);
                }
            }

            // Only created when the static reference is missing, so later chambers reuse the same
            // object.
            if (!motes) {
                moteMat = Fx.Additive(Fx.Soft);
                moteMat.SetColor("_TintColor", new Color(0.7f, 0.5f, 1f, 0.9f));
                motes = Fx.Pool("PainChamberMotes", moteMat, 500, -0.02f, 0f, AnimationCurve.Linear(0f, 1f, 1f, 0.4f),
                    Fx.Grad(new object[] { 0f, new Color(1, 1, 1, 0), 0.15f, new Color(1, 1, 1, 1), 1f, new Color(1, 1, 1, 0) }));
            }
        }

        // Plank texture with step lines for the drum.
        static Texture2D podTex;
        /// <summary>
        /// Cached with seed 5. The width is split into 5 columns of 51.2 px. Step lines are 2-px
        /// random walks, with an occasional branch, that darken the grain.
        /// </summary>
        private static Texture2D PodTex
        {
            get
            {
                if (podTex) return podTex;
                Texture2D t = new Texture2D(256, 256, TextureFormat.RGBA32, true);
                t.wrapMode = TextureWrapMode.Repeat;
                podTex = t;
                var px = new Color[256 * 256];
                System.Random r = new System.Random(5);
                // step lines: 2px random walks with occasional short branches
                float[] steps = new float[256 * 256];
                for (int s = 0; s < 7; s++) {
                    // Walks start heading near 1.57 rad (±0.6), so they run mostly along ty.
                    float sx = r.Next(256), sy = r.Next(256), sa = 1.57f + ((float)r.NextDouble() - 0.5f) * 1.2f;
                    int len = 40 + r.Next(90);
                    for (int i = 0; i < len; i++) {
                        sa += ((float)r.NextDouble() - 0.5f) * 0.9f;
                        sx += Mathf.Cos(sa) * 1.2f; sy += Mathf.Sin(sa) * 1.2f;
                        // Coordinates wrap the same way as in SlabTex, so the lines continue
                        // across the texture's edges.
                        int ix = ((int)sx % 256 + 256) % 256, iy = ((int)sy % 256 + 256) % 256;
                        for (int k = 0; k < 2; k++) steps[iy * 256 + (ix + k) % 256] = 1f;
                        // At each step there is a 4% chance of a 14-pixel branch, turned ±0.9 rad
                        // and marked at 0.8 strength.
                        if (r.NextDouble() < 0.04) {
                            float bx = sx, by = sy, ba = sa + (r.NextDouble() < 0.5 ? 0.9f : -0.9f);
                            for (int j = 0; j < 14; j++) {
                                bx += Mathf.Cos(ba) * 1.2f; by += Mathf.Sin(ba) * 1.2f;
                                int jx = ((int)bx % 256 + 256) % 256, jy = ((int)by % 256 + 256) % 256;
                                steps[jy * 256 + jx] = 0.8f;
                            }
                        }
                    }
                }
                for (int ty = 0; ty < 256; ty++) for (int tx = 0; tx < 256; tx++) {
                    // su counts columns of 51.2 px. lf is the position inside the current column,
                    // from 0 to 1.
                    float su = tx / 51.2f;
                    float lf = su - Mathf.Floor(su);
                    // Darkens to 0.45 within 3.5% of each column edge.
                    float groove = (lf < 0.035f || lf > 0.965f) ? 0.45f : 1f;
                    // A step mark darkens the grain by up to 70%: a full mark leaves 30%, and a
                    // branch mark leaves 44%.
                    float grain = (0.9f + 0.07f * Mathf.Sin(ty * 0.23f + Mathf.Floor(su) * 4.1f + Mathf.Sin(ty * 0.05f) * 2f) + 0.04f * Mathf.Sin(tx * 0.9f + ty * 0.11f))
                        * groove * (1f - 0.7f * steps[ty * 256 + tx]);
                    px[ty * 256 + tx] = new Color(0.20f * grain, 0.175f * grain, 0.155f * grain, 1f);
                }
                t.SetPixels(px); t.Apply(true);
                t.filterMode = FilterMode.Trilinear; t.anisoLevel = 4;
                return t;
            }
        }

        // Ribs around the drum, iron fittings on each leg, and slack cables
        // from behind the shoulders down to points around the rim.
        private void AddDetail(Material ironDark, Material iron, Material cable)
        {
            // Build passes iron2, woodDark and ironMat into ironDark, iron and cable, in that
            // order.
            Material rail = Lit(new Color(0.1f, 0.09f, 0.085f), 0.25f);
            for (int i = 0; i < Ribs; i++) {
                // Ribs are spaced evenly around the drum, offset by 0.1 rad.
                float a = (float)i / Ribs * Mathf.PI * 2f + 0.1f;
                Vector3 prev = Vector3.zero;
                for (int s = 0; s <= 9; s++) {
                    // Each rib follows the drum profile from 4% to 97% of its height, 1.5% outside
                    // the surface, using 9 bars.
                    float t = Mathf.Lerp(0.04f, 0.97f, s / 9f), r = PodR(t) * DrumR * 1.015f;
                    Vector3 p = new Vector3(Mathf.Cos(a) * r, 0.12f + t * DrumH, DrumZ + Mathf.Sin(a) * r);
                    if (s > 0) Bar(prev, p, 0.055f, rail);
                    prev = p;
                }
            }
            foreach (var legTr in legT) {
                // anchor and foot are points in the rotated slab's local space, converted back to
                // root-local. Both sit partway up the slab.
                Vector3 anchor = root.InverseTransformPoint(legTr.TransformPoint(new Vector3(0.12f, 2f, 0)));
                Vector3 foot = root.InverseTransformPoint(legTr.TransformPoint(new Vector3(0.2f, 1.35f, 0)));
                // Yaw comes from the slab, and a roll of 90° lays the cylinders on their side.
                var euler = new Vector3(0, legTr.localEulerAngles.y, 90);
                Prim(PrimitiveType.Cylinder, anchor, new Vector3(0.34f, 0.16f, 0.34f), iron, euler);
                Prim(PrimitiveType.Cylinder, anchor, new Vector3(0.4f, 0.03f, 0.4f), ironDark, euler);
                Prim(PrimitiveType.Cube, foot, new Vector3(0.5f, 0.08f, 0.26f), ironDark, legTr.localEulerAngles);
                for (int h = -1; h <= 1; h += 2)
                    Prim(PrimitiveType.Sphere, foot + legTr.localRotation * (new Vector3(h * 0.17f, 0, -0.14f)),
                        Vector3.one * 0.06f, iron);
            }

            // (hook x, target x, target y, target z)
            (float hx, float x, float y, float z)[] anch = {
                (-1.6f, -0.42f, rimY - 0.05f, DrumZ - 0.05f), (-1.35f, -0.38f, rimY + 0.12f, DrumZ + 0.1f),
                (-1.05f, -0.6f, rimY - 0.35f, DrumZ - 0.25f), (1.05f, 0.6f, rimY - 0.35f, DrumZ - 0.25f),
                (1.35f, 0.38f, rimY + 0.12f, DrumZ + 0.1f), (1.6f, 0.42f, rimY - 0.05f, DrumZ - 0.05f),
                (-0.5f, -0.15f, rimY + 0.02f, DrumZ - 0.35f), (0.5f, 0.15f, rimY + 0.02f, DrumZ - 0.35f),
            };
            // Each tuple gives a hook x behind the shoulders and a target point near the rim.
            foreach (var p in anch) {
                Vector3 hook = new Vector3(p.hx, shoulderY - 0.3f, backZ + 0.2f);
                Vector3 to = new Vector3(p.x, p.y, p.z);
                // The control point sits 0.25 above the midpoint and 0.35 toward -z, so each cable
                // bows up and forward before it reaches the drum.
                Vector3 mid = (hook + to) * 0.5f + Vector3.up * 0.25f + Vector3.back * 0.35f;
                Vector3 prev = hook;
                for (int s = 1; s <= 9; s++) {
                    float t = s / 9f;
                    Vector3 pt = (1 - t) * (1 - t) * hook + 2 * (1 - t) * t * mid + t * t * to;
                    Bar(prev, pt, 0.026f, cable);
                    prev = pt;
                }
            }
        }

        // Swaps the scene's ambient lighting for the chamber's and restores it afterwards.
        bool ambSwapped;
        /// <summary>
        /// The scene's ambient mode, colour, intensity and probe, as saved by the first
        /// Ambient(true). Ambient(false) restores them.
        /// </summary>
        AmbientMode ambMode0; Color ambLight0; float ambInt0; SphericalHarmonicsL2 ambProbe0;
        private void Ambient(bool on)
        {
            // LateUpdate calls this every frame, and OnDestroy calls it once more. The guard makes
            // repeat calls do nothing, and makes a restore without an earlier swap do nothing.
            if (on == ambSwapped) return;
            ambSwapped = on;
            if (on)
            {
                // Saved only on the off-to-on change, so a restore always returns the values from
                // before the chamber took over.
                ambMode0 = RenderSettings.ambientMode;
                ambLight0 = RenderSettings.ambientLight;
                ambInt0 = RenderSettings.ambientIntensity;
                ambProbe0 = RenderSettings.ambientProbe;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = Amb;
                // The ambient probe is set to the same flat colour.
                var sh = new SphericalHarmonicsL2();
                sh.AddAmbientLight(Amb);
                RenderSettings.ambientProbe = sh;
            }
            else
            {
                RenderSettings.ambientMode = ambMode0;
                RenderSettings.ambientLight = ambLight0;
                RenderSettings.ambientIntensity = ambInt0;
                RenderSettings.ambientProbe = ambProbe0;
            }
        }

        GameObject fadeGo;
        UnityEngine.UI.Image fadeImg;
        /// <summary>
        /// Shows a full-screen black overlay at alpha a, clamped to 0..1. The overlay is created on
        /// first use as a separate root object, which is why OnDestroy destroys it explicitly.
        /// </summary>
        private void Fade(float a)
        {
            if (!fadeGo)
            {
                fadeGo = new GameObject("PainChamberFade");
                var c = fadeGo.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // A screen-space overlay canvas at sorting order 32000 draws over overlay canvases
                // with a lower order.
                c.sortingOrder = 32000;
                fadeImg = new GameObject("img").AddComponent<UnityEngine.UI.Image>();
                fadeImg.transform.SetParent(fadeGo.transform, false);
                var rt = fadeImg.rectTransform;
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                // The image does not take pointer hits, so it never blocks clicks.
                fadeImg.raycastTarget = false;
            }
            fadeImg.color = new Color(0, 0, 0, Mathf.Clamp01(a));
            // Alpha at or below 0.003 hides the overlay entirely.
            fadeGo.SetActive(a > 0.003f);
        }

        Animation sealAnim;
        Transform sleeveL, sleeveR;
        bool sleevesPlaced;
        bool castLogged;

        /// <summary>
        /// Runs every frame from creation to destruction, including before the show starts, so the
        /// fade-in before start happens here as well.
        /// </summary>
        private void LateUpdate()
        {
            // Rotates a bone by deg about a world axis, applied on top of its current rotation. A
            // missing bone is ignored.
            void Turn(string bone, Vector3 axis, float deg)
            {
                if (bones.TryGetValue(bone, out Transform bt))
                    bt.rotation = Quaternion.AngleAxis(deg, axis) * bt.rotation;
            }

            // Negative until the start time. The fade below goes black over the last 0.28 s before
            // start and clears over the first 0.28 s. It goes black again over the last 0.28 s of
            // dur, then clears over the 0.28 s after. Example with dur = 6: clear by 0.28,
            // darkening from 5.72, fully black at 6, clear again by 6.28.
            float t = Time.time - start;
            // fade through black at both ends, so the lighting change is never seen
            Fade(t < 0
                ? 1f + t / 0.28f
                : t < 0.28f ? 1f - t / 0.28f
                : (t > dur - 0.28f && t <= dur) ? (t - (dur - 0.28f)) / 0.28f
                : t > dur ? 1f - (t - dur) / 0.28f : 0f);
            // Before the start, only the overlay is updated.
            if (t < 0) return;
            // The object is destroyed once the overlay has cleared after the end, and OnDestroy
            // finishes the cleanup.
            if (t > dur + 0.28f) { Plugin.Log.LogInfo("PAIN_CHAMBER done"); Destroy(gameObject); return; }
            // After dur the camera is turned off and the ambient is restored while the overlay is
            // still dark, so neither switch is seen.
            if (t > dur) { if (cam) cam.enabled = false; Ambient(false); return; }
            if (cam && !cam.enabled) cam.enabled = true;
            Ambient(true);
            // Posted at most once: the voiced flag is set before the call, whatever the result.
            if (!voiced && speaker && t >= VoiceAt && t < dur) {
                voiced = true;
                bool posted = Snd.Voice(speaker, "NagatoSixPaths", 3.4f, false, 3, true);
                Plugin.Log.LogInfo("PAIN_CHAMBER nagato voice posted=" + posted);
            }
            // Show progress: 0 at the start and 1 at dur. Every later phase is defined in u.
            float u = t / dur;
            // The seal blend, from 0 to 1, eased by SmoothStep between SealFrom and SealFrom +
            // SealIn.
            float seal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - SealFrom) / SealIn));
            // sway on the hanging chains
            for (int i = 0; i < hang.Count; i++) if (hang[i])
                hang[i].localRotation = Quaternion.Euler(Mathf.Sin(t * 0.9f + i * 1.7f) * 1.6f, 0, Mathf.Sin(t * 0.7f + i * 2.3f) * 1.8f);
            // Everything below about the model is skipped when the model did not load.
            if (nagato)
            {
                // pose every bone back to its rest, then sample the clip;
                // legs and root keep their rest pose
                foreach (var kv in rest) { bones[kv.Key].localRotation = kv.Value; bones[kv.Key].localPosition = restP[kv.Key]; }
                // Every bone was just put back to its rest pose. This reset is needed because Turn
                // and the arm corrections are relative, and without it they would compound from
                // frame to frame.
                AnimationClip clip = sealAnim ? sealAnim.GetClip("ngt_seal") : null;
                if (clip)
                {
                    // The clip time goes from 0 to 12/30 = 0.4 seconds as seal goes from 0 to 1.
                    clip.SampleAnimation(nagato.gameObject, Mathf.Lerp(0, 12, seal) / 30f);
                    // Leg and root bones are reset after the sample, so the clip cannot move the
                    // seated hips or legs.
                    foreach (var n in LegBones) if (bones.ContainsKey(n)) { bones[n].localRotation = rest[n]; bones[n].localPosition = restP[n]; }
                    foreach (var n in RootBones) if (bones.ContainsKey(n)) { bones[n].localRotation = rest[n]; bones[n].localPosition = restP[n]; }
                }
                if (!castLogged && seal > 0.99f) { castLogged = true; Plugin.Log.LogInfo("PAIN_CHAMBER nagato casts (seal) u=" + u.ToString("0.00")); }
                // World-space facing directions of the model. With its 180° yaw, forward points
                // toward -z.
                Vector3 fwd = nagato.forward, right = nagato.right;
                // slow breathing sway; neck and head ease back as the cast begins
                float wob = Mathf.Sin(Time.time * 1.4f), give = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((u - 0.32f) / 0.2f));
                // wob uses Time.time, so breathing continues at the same rate whatever dur is.
                // give ramps from u = 0.32 to 0.52, easing the spine, neck and head back.
                Turn("spine", right, 6f + wob * 1.2f);
                Turn("spine1", right, 14f - give * 10f + wob * 2f);
                // The neck goes from 9° to -6° as give reaches 1, and the head from 7° to -4°.
                Turn("neck", right, 9f - give * 15f);
                Turn("head", right, 7f - give * 11f);
                // without the clip: arms folded in at the body
                if (!clip) { Turn("l upperarm", fwd, 62f); Turn("r upperarm", fwd, -62f); Turn("l upperarm", right, -38f);
                             // Fallback pose used only when there is no clip: upper arms turned
                             // inward and down, forearms bent by 55°.
                             Turn("r upperarm", right, -38f); Turn("l forearm", right, -55f); Turn("r forearm", right, -55f); }
                // with the clip: ease the arms from hanging down into the sampled seal pose
                if (clip) {
                    // a is 1 before the seal and 0 once it completes. The neck, head and arm
                    // corrections below scale with a and fade out as the clip pose takes over.
                    float a = 1 - seal;
                    Turn("neck", right, -10f * a);
                    Turn("head", right, -12f * a);
                    foreach (var h in new[]{("l upperarm","l forearm","l hand",-1f),("r upperarm","r forearm","r hand",1f)})
                    if (bones.TryGetValue(h.Item1, out Transform ua) && bones.TryGetValue(h.Item2, out Transform fa) && bones.TryGetValue(h.Item3, out Transform hd)) {
                        Vector3 side = right * h.Item4;
                        // The target directions point mostly down, slightly out to the side, and
                        // slightly forward. The forearm's target sits closer to the body.
                        Vector3 toward = (Vector3.down + side * 0.18f + fwd * 0.06f).normalized;
                        Vector3 liftTo = (Vector3.down + side * 0.05f + fwd * 0.1f).normalized;
                        // Slerp from identity scales each correction by a. The upper arm turns
                        // first, which moves the forearm and hand, so the forearm's correction is
                        // computed from the updated positions.
                        ua.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(fa.position - ua.position, toward), a) * ua.rotation;
                        fa.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(hd.position - fa.position, liftTo), a) * fa.rotation;
                    }
                    // sleeves are placed once, at the hands
                    if (!sleevesPlaced) {
                        // Runs on the first frame of the show, when seal is still 0 (u is below
                        // SealFrom), so the sleeves are placed at the hanging hands. After that
                        // they stay put and do not follow the arms.
                        sleevesPlaced = true;
                        foreach (var s in new[] { (sleeveL, "l forearm", "l hand"), (sleeveR, "r forearm", "r hand") }) {
                            Transform sleeve = s.Item1;
                            if (sleeve && bones.TryGetValue(s.Item2, out Transform fore) && bones.TryGetValue(s.Item3, out Transform hand)) {
                                Vector3 d = hand.position - fore.position;
                                // The sleeve sits 0.08 beyond the hand, along the forearm-to-hand
                                // direction, and is turned so its up axis follows that direction.
                                sleeve.position = hand.position + d.normalized * 0.08f;
                                sleeve.rotation = Quaternion.FromToRotation(Vector3.up, d.normalized);
                            }
                        }
                        Plugin.Log.LogInfo("PAIN_CHAMBER sleeves on forearms");
                    }
                }
            }
            // rod glow flickers in after the cast
            float glw = Mathf.Clamp01((u - 0.52f) * 3f);
            // The glow ramp is 0 until u = 0.52 and full by about u = 0.853.
            for (int i = 0; i < rodGlow.Count; i++)
            {
                float wob = 0.5f + 0.5f * Mathf.Sin(Time.time * 9f - i * 0.7f);
                // At full ramp, alpha flickers between 0.16 and 0.38. Offsetting each rod's phase
                // by 0.7 makes the flicker ripple across the fan.
                rodGlow[i].SetColor("_TintColor", new Color(0.6f, 0.35f, 1f, glw * (0.16f + 0.22f * wob)));
            }

            // Spiral Fissure: the red crack and its lights
            float fis = Mathf.Clamp01((u - 0.50f) * 2.4f);
            // The fissure ramp is 0 until u = 0.5 and full by about u = 0.917. It scales both the
            // crack's alpha and its lights.
            foreach (var m in fissureMats)
                m.SetColor("_TintColor", new Color(1f, 0.15f, 0.08f, fis * (0.85f + 0.15f * Mathf.Sin(Time.time * 7f))));
            foreach (var l in fissure)
                l.intensity = fis * (2.2f + 0.5f * Mathf.Sin(Time.time * 6f + l.transform.localPosition.x));
            // Goes from about 0.6 to 2.2 as the fissure opens, with a slow ±0.15 wobble.
            if (under) under.intensity = 0.6f + 1.6f * fis + 0.15f * Mathf.Sin(Time.time * 2f);

            // close shot: dim the chamber, light the face with the close key
            {
                // A hard 0 or 1, not a blend, covering the same u range as the camera's middle
                // shot. Every Lerp below by close therefore just picks one of its two ends.
                float close = u >= 0.34f && u < 0.66f ? 1f : 0f;
                if (closeKey && head) {
                    Vector3 he = head.position, fwd = nagato ? nagato.forward : Vector3.back;
                    // Placed 1.1 to the model's right, 1.3 up and 0.45 toward its front, then
                    // aimed at the head. Without a head bone it stays where it is, dark.
                    closeKey.transform.position = he + (nagato ? nagato.right : Vector3.right) * 1.1f
                        + Vector3.up * 1.3f + fwd * 0.45f;
                    closeKey.transform.LookAt(he);
                    closeKey.intensity = CloseKey * close;
                }
                // Scales from the stored build intensities, so leaving the close shot restores
                // them exactly. The excluded lights are set by their own rules.
                for (int i = 0; i < allL.Count; i++)
                    if (allL[i] && allL[i] != key && allL[i] != faceL && allL[i] != under
                        && !fissure.Contains(allL[i]))
                        allL[i].intensity = allI[i] * Mathf.Lerp(1f, CloseDim, close);
                // Logs the sum of the dimmed lights once, on the first close-shot frame.
                if (close > 0.5f && !closeLogged) {
                    closeLogged = true; float q = 0f;
                    foreach (var l in allL) if (l && l != key && l != faceL && l != under
                        && !fissure.Contains(l)) q += l.intensity;
                    Plugin.Log.LogInfo("PAIN_CHAMBER close shot lights: others sum=" + q.ToString("0.00") + " (x" + CloseDim + ") key=" + (keyI0 * 0.12f).ToString("0.00") + " face=" + (faceI0 * 0.1f).ToString("0.00") + " closeKey=" + CloseKey + " amb=" + (Amb * CloseAmb) + " u=" + u.ToString("0.00"));
                }
                // key drops to 12% and faceL to 10% during the close shot, and both return to
                // their baselines afterwards.
                if (key) key.intensity = Mathf.Lerp(keyI0, keyI0 * 0.12f, close);
                if (faceL) faceL.intensity = Mathf.Lerp(faceI0, faceI0 * 0.1f, close);
                // Only while the chamber ambient is active; rewrites the flat colour and the probe
                // each frame.
                if (ambSwapped) {
                    Color ac = Amb * Mathf.Lerp(1f, CloseAmb, close);
                    RenderSettings.ambientLight = ac;
                    var sh = new SphericalHarmonicsL2(); sh.AddAmbientLight(ac);
                    RenderSettings.ambientProbe = sh;
                }
            }
            // camera: a wide shot closing in, then the face, then a pull-back to the other side
            Vector3 face = head ? head.position : Origin + new Vector3(0, SeatY + 1.35f, DrumZ);
            // Wide shot: moves from (-1.75, 2.5, -3.5) to (-1.3, 2.42, -2.75) relative to Origin,
            // looking at chest height on the drum axis.
            if (u < 0.34f) {
                // q goes from 0 to 1 across this shot.
                float q = u / 0.34f;
                cam.transform.position = Origin + new Vector3(Mathf.Lerp(-1.75f, -1.3f, q), Mathf.Lerp(2.5f, 2.42f, q), Mathf.Lerp(-3.5f, -2.75f, q));
                cam.transform.LookAt(Origin + new Vector3(0, chestY - 0.05f, DrumZ));
                cam.fieldOfView = 40f;
            } else if (u < 0.66f) {
                // Face shot: the camera sits in front of the face because forward points toward
                // -z. It closes in from 1.05 to 0.8; at u = 0.5, q = 0.5 and the distance is
                // 0.925.
                float q = (u - 0.34f) / 0.32f;
                Vector3 fwd = nagato ? nagato.forward : Vector3.back;
                cam.transform.position = face + fwd * Mathf.Lerp(1.05f, 0.8f, q) + Vector3.down * 0.05f + (nagato ? nagato.right : Vector3.right) * 0.12f;
                cam.transform.LookAt(face + Vector3.down * 0.12f);
                cam.fieldOfView = 34f;
            } else {
                // Pull-back from the right side, from (2.5, 1.1, -2.6) to (3, 1.35, -3.2), with a
                // wider field of view of 54.
                float q = (u - 0.66f) / 0.34f;
                cam.transform.position = Origin + new Vector3(Mathf.Lerp(2.5f, 3f, q), Mathf.Lerp(1.1f, 1.35f, q), Mathf.Lerp(-2.6f, -3.2f, q));
                cam.transform.LookAt(Origin + new Vector3(0, shoulderY + 0.25f, DrumZ + 0.3f));
                cam.fieldOfView = 54f;
            }
        }

        /// <summary>
        /// Runs on any destroy, whether the show finished or Play replaced this chamber.
        /// </summary>
        private void OnDestroy()
        {
            // Clears the static reference only if it is still this chamber, so a replacement keeps
            // its own entry.
            if (live == this) live = null;
            if (fadeGo) Destroy(fadeGo);
            // Returns the saved ambient settings if this chamber had swapped them in; otherwise
            // does nothing.
            Ambient(false);
        }
    }
}
