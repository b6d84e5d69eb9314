/*
 * Builds the client-side visuals for several moves as FxBase subclasses. Each Begin sets life,
 * reads fields of data (origin, start, rootObject, scale, genericFloat, genericUInt) and builds
 * child objects under its own transform, and Update or LateUpdate then animates those objects from
 * Age. Static meshes, materials and particle pools are built on first use and shared by later
 * instances; per-instance materials and baked meshes are destroyed in OnDestroy where a class
 * defines one. Several effects search PathActors.Live for a nearby actor and push state back into
 * it: BiteFxC sets biteUntil, AbsorbFxC calls PretaPulse, and TongueFxC sets FaceTarget and
 * registers ribbons.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
    // Server-orchestrated visuals. Every mesh/beam/particle effect is a net event + local construction,
    // so all clients see them, dismemberment noise isn’t missed, and we never ship meshes per-message.
    public sealed class BeamFxC : FxBase
    {
        /// <summary>
        /// lr draws the beam from data.origin to data.start, and m is its material, whose alpha
        /// Update rewrites every frame.
        /// </summary>
        LineRenderer lr; Material m;
        /// <summary>
        /// fist and fistMat are static, so the model is loaded once and shared by every beam; until
        /// Media.HasModel reports the model, each Begin retries and the beam shows no fist.
        /// </summary>
        static Mesh fist; static Material fistMat; GameObject fistGo;
        protected override void Begin()
        {
            // Update's timeline: the fist flies from 0 to 0.22 s and is hidden from 0.45 s, and
            // the beam appears at 0.12 s and fades to zero alpha at 0.72 s.
            life = 0.9f;
            var go = new GameObject("beam"); go.transform.SetParent(transform, false);
            lr = go.AddComponent<LineRenderer>(); m = Fx.Additive(Fx.Soft); lr.sharedMaterial = m;
            lr.positionCount = 2; lr.SetPosition(0, data.origin); lr.SetPosition(1, data.start);
            // The beam starts disabled, so nothing but the fist shows during the first 0.12 s.
            lr.useWorldSpace = true; lr.enabled = false;
            if (!fist && Media.HasModel("AsuraHand")) fist = Rigs.PropMesh("AsuraHand", 0, out fistMat);
            if (fist)
            {
                fistGo = new GameObject("fist"); fistGo.transform.SetParent(transform, false);
                var meshGo = new GameObject("mesh"); meshGo.transform.SetParent(fistGo.transform, false);
                meshGo.AddComponent<MeshFilter>().sharedMesh = fist;
                meshGo.AddComponent<MeshRenderer>().sharedMaterial = fistMat;
                var b = fist.bounds;
                // Scales the mesh so its bounds' extents vector has length 1.4: extents of
                // magnitude 0.35 give sc = 4. The 0.01 floor keeps a degenerate mesh from dividing
                // by zero, capping sc at 140.
                float sc = 1.4f / Mathf.Max(0.01f, b.extents.magnitude);
                meshGo.transform.localScale = Vector3.one * sc;
                // Offsetting by the scaled centre puts the middle of the fist on fistGo's pivot,
                // so the fist's centre rides the lerped point.
                meshGo.transform.localPosition = -b.center * sc;
            }
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 1.4f, frequency = 25f }, 0.35f, 40f, true);
            Util.PlaySound("Play_Pain_S_Shinra1", gameObject);
        }
        void Update()
        {
            // k reaches 1 at 0.22 s: at t = 0.11 the fist is halfway from origin to start.
            float t = Age, k = Mathf.Clamp01(t / 0.22f);
            Vector3 dir = (data.start - data.origin).normalized;
            if (fistGo)
            {
                fistGo.transform.position = Vector3.Lerp(data.origin, data.start, k);
                fistGo.transform.rotation = Quaternion.LookRotation(dir);
                // Between 0.22 and 0.45 s the fist stays parked at data.start, then it is hidden.
                fistGo.SetActive(t < 0.45f);
                // Grit is thrown back along -dir only while the fist is still travelling.
                if (t < 0.22f)
                    Fx.One(PainFx.GritPool, fistGo.transform.position, -dir * 4f + UnityEngine.Random.insideUnitSphere, 0.08f, 0.3f);
            }
            // Before 0.12 s this early return leaves width and colour unchanged.
            lr.enabled = t > 0.12f; if (!lr.enabled) return;
            // a falls from 1 at t = 0.12 to 0 at t = 0.72, and the width shrinks from data.scale
            // to 0.4 of it: at t = 0.42, a = 0.5 and w = 0.7 × scale.
            float a = Mathf.Clamp01(1f - (t - 0.12f) / 0.6f), w = data.scale * (0.4f + 0.6f * a);
            lr.startWidth = lr.endWidth = w; m.SetColor("_TintColor", new Color(1f, 0.85f, 0.7f, a));
        }
    }

    public sealed class BiteFxC : FxBase
    {
        protected override void Begin()
        {
            life = 0.6f;
            // Only a rootObject that carries a PathActor gets its biteUntil pushed to now plus
            // BiteLen; without one the effect only plays the sound and the hit.
            var a = data.rootObject ? data.rootObject.GetComponent<PathActor>() : null;
            if (a) a.biteUntil = Time.time + PathActor.BiteLen;
            Util.PlaySound("Play_Pain_S_ImpaleHit", gameObject);
            Fx.Local(Fx.Hit, data.origin, 1.8f, data.origin);
        }
    }

    /// <summary>
    /// Freezes the victim's body pose into a translucent ghost mesh, draws it toward a healer's
    /// hand, then shrinks and fades it into that hand with a one-time burst.
    /// </summary>
    public sealed class SoulFxC : FxBase
    {
        /// <summary>
        /// soulMat is shared, but each instance copies it into gm so that per-effect alpha changes
        /// don't leak between effects; gm and baked are destroyed in OnDestroy.
        /// </summary>
        static Material soulMat;
        GameObject ghost; Material gm; Mesh baked;
        Vector3 basePos; Quaternion baseRot;
        float dur;
        Transform root;
        Vector3 hand;     // cached world pos of the victim's hand (healer's attach bone) — ends the shot there
        Vector3 hand0;    // the hand’s position the instant it catches the shot
        Vector3 grabPos;  // the shot’s position the instant it catches the shot
        /// <summary>
        /// grabT stays -1 until the grab moment is recorded, and snapped makes sure the arrival
        /// burst fires only once.
        /// </summary>
        float grabT = -1f; bool snapped;
        Transform handBone; // the healer’s actual hand in the victim’s body — the ghost rides it to the grip
        void OnDestroy() { if (baked) Destroy(baked); if (gm) Destroy(gm); }
        protected override void Begin()
        {
            // dur is at least 0.5 s; the ghost is hidden at dur + 0.16 and life is set to dur +
            // 0.6.
            dur = Mathf.Max(0.5f, data.genericFloat);
            life = dur + 0.6f;
            root = data.rootObject ? data.rootObject.transform : null;
            hand = data.start; // fallback; refreshed each frame from the healer's body
            if (!soulMat) { soulMat = Fx.Transparent(false); soulMat.mainTexture = Texture2D.whiteTexture; }
            gm = new Material(soulMat);   // additive tint = max brightness on a near-white source
            // The tint starts at zero alpha, and Update fades it in.
            gm.SetColor("_TintColor", new Color(0.7f, 0.82f, 1f, 0f));
            Transform model = null;
            {
                // Pick the body's BIGGEST visible skinned mesh: the client copy can run a different variant
                // than the server path mesh, but the largest renderer is the body in every variant.
                var body = root ? root.GetComponent<CharacterBody>() : null;
                model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            }
            // big holds the vertex count of the best candidate so far. If no enabled renderer with
            // a mesh is found, smr stays null, no ghost is built, and Update returns at once.
            SkinnedMeshRenderer smr = null; int big = 0;
            if (model)
                foreach (var s in model.GetComponentsInChildren<SkinnedMeshRenderer>())
                    if (s.enabled && s.sharedMesh && s.sharedMesh.vertexCount > big) { big = s.sharedMesh.vertexCount; smr = s; }
            if (smr)
            {
                baked = new Mesh();
                // BakeMesh takes a snapshot of the current skinned pose, so the ghost keeps that
                // pose from then on.
                smr.BakeMesh(baked);
                ghost = new GameObject("soul");
                ghost.transform.SetPositionAndRotation(smr.transform.position, smr.transform.rotation); // physically baked verts already carry the plunge stretch
                // worldPositionStays = true keeps the ghost where the body was while parenting it
                // under the effect.
                ghost.transform.SetParent(transform, true);
                ghost.AddComponent<MeshFilter>().sharedMesh = baked;
                var gr = ghost.AddComponent<MeshRenderer>();
                gr.sharedMaterial = gm; gr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                // basePos and baseRot are the starting pose that every later interpolation
                // measures from.
                basePos = ghost.transform.position; baseRot = ghost.transform.rotation;
            }
            Util.PlaySound("Play_Pain_S_Bansho", gameObject);
            // Bind to the nearest healer hand within the server's catch radius — a hand can’t grab from across the map.
            float best = 9f;
            foreach (var a in PathActors.Live)
            {
                if (!a || a.Kind != ActorKind.Human || !a.Hand) continue;
                float d = Vector3.Distance(a.Hand.position, data.start);
                if (d < best) { best = d; handBone = a.Hand; }
            }
        }
        void Update()
        {
            if (!ghost) return;
            // e is a smoothstep of u: u = 0.25 gives e = 0.156 and u = 0.5 gives e = 0.5.
            float t = Age, u = Mathf.Clamp01(t / dur);
            float e = u * u * (3f - 2f * u);
            // Alpha ramps up over the first quarter of dur and then holds at 0.55.
            float alpha = Mathf.Clamp01(t / (dur * 0.25f)) * 0.55f;   // translucent, not blinding
            if (handBone)
            {
                // authored local offset — keeps the pose established when the grab began
                if (grabT < 0 && t >= dur * 0.22f) { grabT = t; hand0 = handBone.position; grabPos = ghost.transform.position; }
                // Before the grab, SmoothStep moves the ghost at most 30% of the way toward the
                // hand, reaching that share exactly at the grab moment.
                if (grabT < 0) ghost.transform.position = basePos + (handBone.position - basePos) * Mathf.SmoothStep(0f, 0.3f, t / (dur * 0.22f));
                else ghost.transform.position = grabPos + (handBone.position - hand0) * 1.15f;
                hand = handBone.position;
            }
            else ghost.transform.position = basePos + (hand - basePos) * e * 0.92f;  // ride the healer's hand all the way in
            Vector3 to = hand - basePos;
            // At e = 1 the ghost's up axis tilts 35% of the way toward the hand. The tilt is
            // skipped when the hand is within 0.1 units, where the direction would be unstable.
            Quaternion face = to.sqrMagnitude > 0.01f ? Quaternion.FromToRotation(Vector3.up, Vector3.Lerp(Vector3.up, to.normalized, 0.35f * e)) : Quaternion.identity;
            ghost.transform.rotation = face * baseRot;
            float scale = 1f;
            if (t > dur)
            {
                // Over the 0.15 s after dur, v runs from 0 to 1: alpha drops to zero, the ghost
                // slides onto the hand, and its scale shrinks to the 0.001 floor, which avoids a
                // zero scale.
                float v = Mathf.Clamp01((t - dur) / 0.15f);              // hand loosened — arrives and fades
                alpha *= 1f - v;
                ghost.transform.position = Vector3.Lerp(ghost.transform.position, hand, v);
                scale = Mathf.Max(0.001f, 1f - v);
                if (!snapped) { snapped = true; Fx.Local(PainFx.Burst, hand, 0.6f, hand + Vector3.up); for (int i = 0; i < 12; i++) Fx.One(PainFx.DustPool, hand, UnityEngine.Random.insideUnitSphere * 1.5f, 0.35f, 0.6f); }
            }
            // The ghost stretches vertically by up to 12% as e reaches 1.
            ghost.transform.localScale = new Vector3(1f, 1f + 0.12f * e, 1f) * scale;
            gm.SetColor("_TintColor", new Color(0.7f, 0.82f, 1f, alpha));
            // The ghost is hidden at dur + 0.16, just after v has reached 1.
            ghost.SetActive(t < dur + 0.16f);
        }
    }

    /// <summary>
    /// Sends a glowing orb with a particle trail along an arc from data.origin to data.start. When
    /// DomeFx is on, it also adds a ripple and a dent on a bubble surface and calls PretaPulse.
    /// </summary>
    public sealed class AbsorbFxC : FxBase
    {
        public static bool DomeFx = true;                 // HOST SETTING: the fabric ripple + die-down. Host-side (events are built from the config).
        public static float RippleSize = 2.2f;
        public static float RippleT = 0.42f;
        public static float RippleA = 0.55f;
        public static float DentSize = 1.3f;
        /// <summary>
        /// pool, mat and ringMat are built once and shared by every instance; orbM and rippleM
        /// belong to a single instance.
        /// </summary>
        static ParticleSystem pool; static Material mat; static Material ringMat;
        GameObject orb, ripple, dent; Material orbM, rippleM;
        Vector3 ctrl, surf, nrm;
        protected override void Begin()
        {
            life = 0.8f;
            if (!pool)
            {
                mat = Fx.Additive(Fx.Soft);
                mat.SetColor("_TintColor", new Color(0.55f, 0.75f, 1f, 0.6f));
                pool = Fx.Pool("PainAbsorb", mat, 900, 0f, 0f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f), Fx.Grad(0f, new Color(1f, 1f, 1f, 0.9f), 1f, new Color(1f, 1f, 1f, 0f)));
            }
            orbM = Fx.Additive(Fx.Soft); orb = Fx.Quad(transform, orbM, "orb");
            // The Bezier control point is the midpoint raised by 1.5, which bends the orb's path
            // upward.
            ctrl = (data.origin + data.start) * 0.5f + Vector3.up * 1.5f;
            Fx.Local(Fx.Hit, data.origin, 1.2f, data.origin);
            Util.PlaySound("Play_Pain_S_PretaAbsorb", gameObject);
            if (DomeFx)
            {
                // Fabric ripple: anchored at the dome surface, expanding, thinning, fading.
                Vector3 dc = data.start - Vector3.up * 0.3f; float dr = PathActor.BubbleR;
                // The dome centre is 0.3 below data.start. The normal points from that centre
                // toward data.origin, falling back to up when the origin sits at the centre.
                Vector3 nn = data.origin - dc; nn = nn.sqrMagnitude > 0.0001f ? nn.normalized : Vector3.up;
                // surf is the point on the bubble of radius BubbleR that faces the origin; the
                // ripple and the dent are anchored there.
                surf = dc + nn * dr; nrm = nn;
                if (!ringMat) ringMat = Fx.Additive(Fx.Ring);
                ripple = Fx.Quad(transform, null, "ripple");
                rippleM = new Material(ringMat); ripple.GetComponent<Renderer>().sharedMaterial = rippleM;
                // The ripple is nudged 0.03 off the surface along the normal and faces along it.
                ripple.transform.SetPositionAndRotation(surf + nn * 0.03f, Quaternion.LookRotation(nn));
                // When PainFx.Distort is unavailable, the dent falls back to EdgeMat.
                var distMat = PainFx.Distort; dent = PainFx.MeshObj(transform, PainFx.Sphere, distMat ? distMat : PainFx.EdgeMat, "dent"); // ball dent uses the image-distortion material
                dent.transform.rotation = Quaternion.LookRotation(nn);
                PathActor.PretaPulse(dc);
            }
        }
        void Update()
        {
            // t reaches 1 at 0.35 s, which ends the orb's flight.
            float t = Age / 0.35f; if (t > 1f) t = 1f;
            // Quadratic Bezier: at t = 0.5, p = 0.25·origin + 0.5·ctrl + 0.25·start.
            Vector3 p = (1 - t) * (1 - t) * data.origin + 2 * (1 - t) * t * ctrl + t * t * data.start;
            if (orb)
            {
                var cam = Fx.Cam();
                if (cam) orb.transform.rotation = cam.transform.rotation;
                orb.transform.position = p;
                // The orb shrinks from 1.1 to 0.25, its alpha drops from 1 to 0.4, and it is
                // hidden on arrival.
                orb.transform.localScale = Vector3.one * Mathf.Lerp(1.1f, 0.25f, t);
                orbM.SetColor("_TintColor", new Color(0.75f, 0.88f, 1f, 1f - t * 0.6f));
                orb.SetActive(t < 1f);
            }
            // While the orb travels, 3 particles a frame are spawned around it, moving toward
            // data.start at speed 6 plus jitter.
            if (t < 1f)
                for (int i = 0; i < 3; i++)
                    Fx.One(pool, p + UnityEngine.Random.insideUnitSphere * 0.3f, (data.start - p).normalized * 6f + UnityEngine.Random.insideUnitSphere, UnityEngine.Random.Range(0.08f, 0.2f), 0.3f);
            if (ripple)
            {
                float k = Mathf.Clamp01(Age / RippleT);                    // expanding crest that fades out
                // The ripple eases out: at k = 0.5 it has covered 75% of the way from 0.25 to
                // RippleSize, while its alpha is already down to a quarter of RippleA.
                ripple.transform.localScale = Vector3.one * Mathf.Lerp(0.25f, RippleSize, 1f - (1f - k) * (1f - k));
                rippleM.SetColor("_TintColor", new Color(0.7f, 0.82f, 1f, RippleA * (1f - k) * (1f - k)));
                ripple.SetActive(k < 1f);
            }
            if (dent)
            {
                // The dent radius follows a sine bump that peaks at DentSize at 0.15 s and returns
                // to zero at 0.3 s.
                float k = Mathf.Clamp01(Age / 0.3f), r = DentSize * Mathf.Sin(k * Mathf.PI);
                // The dent sinks along -nrm from 0.15 to 0.5 below the surface.
                dent.transform.position = surf - nrm * (0.15f + 0.35f * k);
                // Because LookRotation aims local z along the normal, the 0.35 factor flattens the
                // dent along the normal.
                dent.transform.localScale = new Vector3(r, r, r * 0.35f);
                dent.SetActive(k < 1f && r > 0.02f);
            }
        }
    }

    /// <summary>
    /// Draws an arcing chain of 12 cylinders from behind the root to data.origin, with a spinning
    /// toothed disk at the tip throwing grit and hits.
    /// </summary>
    public sealed class SawFxC : FxBase
    {
        static Mesh disk; static Material diskMat, segMat;
        readonly List<Transform> segs = new List<Transform>();
        GameObject blade; Transform root; float dur;
        protected override void Begin()
        {
            dur = Mathf.Max(0.3f, data.genericFloat);
            life = dur + 0.3f;
            root = data.rootObject ? data.rootObject.transform : null;
            if (!disk)
            {
                // toothed disk built from vertices
                var v = new List<Vector3> { Vector3.zero };
                var tr = new List<int>();
                // The 33 rim points run from i = 0 to 32, and the last one repeats the first angle
                // to close the ring. Even points sit at radius 0.62 and odd points at 0.46, which
                // gives 16 teeth.
                int T = 32;
                for (int i = 0; i <= T; i++)
                {
                    float a = i / (float)T * Mathf.PI * 2f;
                    float rr = (i % 2 == 0) ? 0.62f : 0.46f;
                    v.Add(new Vector3(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr, 0f));
                    // Rim point i is vertex i + 1, since vertex 0 is the centre. Each wedge is
                    // added with both windings, so the disk is visible from either side.
                    if (i > 0) { tr.AddRange(new[] { 0, i, i + 1 }); tr.AddRange(new[] { 0, i + 1, i }); }
                }
                disk = new Mesh();
                disk.SetVertices(v);
                disk.SetTriangles(tr, 0);
                disk.RecalculateNormals();
                // Falls back to the Standard shader if the game shader is not found; the specular
                // value is set only where the shader has that property.
                diskMat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                diskMat.color = new Color(0.85f, 0.85f, 0.9f);
                if (diskMat.HasProperty("_SpecularStrength")) diskMat.SetFloat("_SpecularStrength", 1f);
                segMat = new Material(Rigs.Mat("Storm_2peabody2_0.png"));
                segMat.color = new Color(0.62f, 0.6f, 0.66f);
            }
            for (int i = 0; i < 12; i++)
            {
                var c = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // The colliders are removed so that the chain segments can't collide.
                Destroy(c.GetComponent<Collider>());
                c.transform.SetParent(transform, false);
                c.GetComponent<Renderer>().sharedMaterial = segMat;
                segs.Add(c.transform);
            }
            blade = new GameObject("saw");
            blade.transform.SetParent(transform, false);
            blade.AddComponent<MeshFilter>().sharedMesh = disk;
            blade.AddComponent<MeshRenderer>().sharedMaterial = diskMat;
            blade.transform.localScale = Vector3.one * 3f;
            Util.PlaySound("Play_Pain_S_SwingL", gameObject);
        }
        void Update()
        {
            if (!blade) return;
            Vector3 tip = data.origin;
            // The chain starts 1 unit above and 0.45 behind the root, or at data.start when there
            // is no root.
            Vector3 hand = root ? root.position + Vector3.up * 1f - root.forward * 0.45f : data.start;
            // The tip extends from the hand to data.origin over 0.12 s.
            float t = Mathf.Clamp01(Age / 0.12f);
            // fade holds at 1 until Age = dur - 0.05 and reaches 0 at dur + 0.1.
            float fade = Mathf.Clamp01((dur + 0.1f - Age) / 0.15f);
            Vector3 cur = Vector3.Lerp(hand, tip, t);
            // The arc is raised 2.2 plus a quarter of the span: a span of 8 lifts the control
            // point 4.2 above the midpoint.
            Vector3 ctrl = (hand + cur) * 0.5f + Vector3.up * (2.2f + Vector3.Distance(hand, cur) * 0.25f);
            Vector3 Q(float u) { return (1 - u) * (1 - u) * hand + 2 * (1 - u) * u * ctrl + u * u * cur; }

            for (int i = 0; i < segs.Count; i++)
            {
                float f0 = i / (float)segs.Count, f1 = (i + 1) / (float)segs.Count;
                // Segment i covers the curve from i/12 to (i+1)/12; only its end point wobbles, by
                // up to 0.03.
                Vector3 p0 = Q(f0), q = Q(f1) + Vector3.up * Mathf.Sin(Age * 30f + i) * 0.03f;
                Vector3 dseg = q - p0;
                float r = Mathf.Lerp(0.95f, 0.5f, f0) * fade;   // thinner toward the path end
                segs[i].position = (p0 + q) * 0.5f;
                segs[i].rotation = Quaternion.FromToRotation(Vector3.up, dseg.normalized);
                // The Unity cylinder primitive is 2 units tall along local y, so half the segment
                // length matches it, and the extra 0.02 closes the gaps between segments.
                segs[i].localScale = new Vector3(r, dseg.magnitude * 0.5f + 0.02f, r);
                segs[i].gameObject.SetActive(fade > 0.02f);
            }
            // d approximates the tangent at the tip, from Q(0.9) to cur.
            Vector3 d = (cur - Q(0.9f)).normalized;
            blade.transform.position = cur;
            // The disk faces across d and up and spins 2600 degrees a second about its local z. If
            // d is vertical, the cross product is zero, and the 0.01 up term keeps the look vector
            // nonzero.
            blade.transform.rotation = Quaternion.LookRotation(Vector3.Cross(d, Vector3.up).normalized + Vector3.up * 0.01f) * Quaternion.Euler(0f, 0f, Age * 2600f);
            blade.transform.localScale = Vector3.one * 3f * fade;
            // The grit and hit rolls happen once per frame, so their rate depends on the frame
            // rate.
            if (UnityEngine.Random.value < 0.8f)
                Fx.One(PainFx.GritPool, tip, UnityEngine.Random.insideUnitSphere * 9f + Vector3.up * 3f, 0.07f, 0.35f);
            if (UnityEngine.Random.value < 0.45f)
                Fx.Local(Fx.Hit, tip, 1.5f, tip);
            blade.SetActive(fade > 0.02f);
        }
    }

    /// <summary>
    /// Draws a 20-point arching cord from a Naraka actor's mouth, or from data.origin, to the
    /// target's core, growing in and fading out.
    /// </summary>
    public sealed class TongueFxC : FxBase
    {
        LineRenderer lr; Material m; Transform root; float dur;
        /// <summary>
        /// Root is the first point of the line, which is the origin passed to the latest Draw.
        /// </summary>
        public Vector3 Root => lr ? lr.GetPosition(0) : transform.position;
        public bool Visible => lr && lr.enabled;
        /// <summary>
        /// All is every live tongue: instances are added in Begin and removed in OnDestroy.
        /// </summary>
        public static readonly List<TongueFxC> All = new List<TongueFxC>();
        void OnDestroy() { All.Remove(this); if (m) Destroy(m); }
        PathActor king;
        protected override void Begin()
        {
            // dur is at least 0.4 s; Draw's fade reaches zero at dur, and life is set to dur +
            // 0.3.
            dur = Mathf.Max(0.4f, data.genericFloat);
            life = dur + 0.3f;
            root = data.rootObject ? data.rootObject.transform : null;
            All.Add(this);
            // Root the tongue AT its mouth every frame — but resolve WHICH mouth properly first: the owner
            // netid, then the King NEAREST the event origin.
            if (PathActor.RibbonsAtLips && data.genericUInt != 0)
            {
                // The owner is used only when it is a Naraka; otherwise the nearest-mouth search
                // below picks one.
                var owner = Util.FindNetworkObject(new NetworkInstanceId(data.genericUInt));
                var pa = owner ? owner.GetComponent<PathActor>() : null;
                if (pa && pa.Kind == ActorKind.Naraka) king = pa;
            }
            if (!king)
            {
                // The search radius doubles under RibbonsAtLips. With no Naraka in range, king stays
                // null and the tongue roots at data.origin.
                float best = PathActor.RibbonsAtLips ? 40f : 20f;
                foreach (var a in PathActors.Live)
                {
                    if (!a || a.Kind != ActorKind.Naraka) continue;
                    float d = Vector3.Distance(a.Mouth, data.origin);
                    if (d < best) { best = d; king = a; }
                }
            }
            if (king && PathActor.RibbonsAtLips) king.AddRibbon(this); // parented-ribbon path: seat NOT suppressed
            // The king turns to face the target only when a target root exists and the king is not
            // reviving.
            if (king && root && !king.revival) king.FaceTarget = root; // whip lick: face the fetched target
            var go = new GameObject("tongue"); go.transform.SetParent(transform, false);
            lr = go.AddComponent<LineRenderer>();
            // This material belongs to the instance and is destroyed in OnDestroy.
            m = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            m.color = new Color(0.42f, 0.12f, 0.3f);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 1f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.9f);
            // The 20 positions must match the loop in Draw.
            lr.sharedMaterial = m; lr.positionCount = 20; lr.useWorldSpace = true;
            lr.numCapVertices = 6; lr.numCornerVertices = 3;
            lr.alignment = LineAlignment.View;
            lr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.25f, 0.8f), new Keyframe(0.85f, 0.42f), new Keyframe(1f, 0.12f)); // stays a cord in mid-flay: no black dot at the far end
            Util.PlaySound("Play_Pain_S_BanshoMass", gameObject);
            if (PathActor.RibbonsAtLips) Draw(king ? king.MouthNow : data.origin); // immediate frame-1 placement
        }
        /// <summary>
        /// Legacy path: redraws in Update from Mouth. Under RibbonsAtLips, drawing moves to LateUpdate
        /// with MouthNow.
        /// </summary>
        void Update() { if (!PathActor.RibbonsAtLips) Draw(king ? king.Mouth : data.origin); } // legacy seat
        void LateUpdate()
        {
            // Fallback seat in case nothing ribbon-parented this tongue (no mouth found at spawn, or a
            // missing ribbon array): after EVERY LateUpdate seat (world-pin + ribbons), idempotent per frame.
            if (PathActor.RibbonsAtLips && drawnFrame != Time.frameCount) Draw(king ? king.MouthNow : data.origin);
        }
        /// <summary>
        /// drawnFrame records the frame of the latest Draw, which lets LateUpdate skip a redraw
        /// when the tongue was already drawn that frame.
        /// </summary>
        int drawnFrame = -1;
        public void Draw(Vector3 origin)
        {
            if (!lr) return;
            drawnFrame = Time.frameCount;
            var body = root ? root.GetComponent<CharacterBody>() : null;
            // The tongue aims at the target body's corePosition, or at data.start when the root
            // has no CharacterBody.
            Vector3 target = body ? body.corePosition : data.start;
            // The tongue grows over the first 0.2 s and fades over the last 0.25 s of dur: at Age
            // = 0.1 the tip is halfway to the target.
            float grow = Mathf.Clamp01(Age / 0.2f), fade = Mathf.Clamp01((dur - Age) / 0.25f);
            for (int i = 0; i < 20; i++)
            {
                float f = i / 19f;
                Vector3 p = Vector3.Lerp(origin, Vector3.Lerp(origin, target, grow), f);
                // The arch peaks 1.4 units up at the middle. Under RibbonsAtLips, sideways sway is
                // zero at the root and full from f = 0.125 on.
                p += Vector3.up * Mathf.Sin(f * Mathf.PI) * 1.4f + Vector3.Cross(Vector3.up, (target - origin).normalized) * Mathf.Sin(f * 9f + Age * 12f) * 0.15f * (1f - f) * (PathActor.RibbonsAtLips ? Mathf.Clamp01(f * 8f) : 1f); // sway damped at the seated end so the root isn't swept sideways across the face
                lr.SetPosition(i, p);
            }
            // The width scales with fade, and the line is disabled once fade drops to 0.01 or
            // below, just before dur.
            lr.widthMultiplier = 1.3f * fade;
            lr.enabled = fade > 0.01f;
        }
    }
}
