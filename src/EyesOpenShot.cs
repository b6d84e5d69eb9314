/*
 * Plays a short close-up camera shot of a character's face and undoes every scene change it made
 * when it ends. Play spawns an object whose Start locks the body's facing, picks a camera yaw by
 * scoring eight candidates on clearance, nearby non-solid blockers and turn cost, and hides
 * renderers between that point and the face. Each LateUpdate then moves the camera from D0 toward
 * D1, pulls it in front of walls, ends the shot if the body moves or turns, hides in-frame
 * renderers, and fades a screen vignette. ShotHeadHold runs on the character rig, reading the same
 * static settings and Current, to ease the neck and head back from a pose captured relative to the
 * facing. OnDestroy re-enables every renderer the shot hid.
 */
using System.Collections.Generic;
using BepInEx;
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace PainMod
{
    /// <summary>
    /// Runs after scripts with a lower execution order value, so its bone rotations are written
    /// after theirs in each LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(2000)]
    public sealed class ShotHeadHold : MonoBehaviour
    {
        /// <summary>
        /// Rig whose neck and head are held; set by EyesOpenShot.Start, as is start, the shot's
        /// start time.
        /// </summary>
        public CharVisual v;
        public float start;
        /// <summary>
        /// Neck and head rotations stored relative to the facing frame rw, so the held pose turns
        /// with the character's facing.
        /// </summary>
        private Quaternion n0, h0;
        /// <summary>
        /// Makes the pose capture happen once, on the first frame where both bones exist.
        /// </summary>
        private bool captured;

        private void LateUpdate()
        {
            EyesOpenShot owner = EyesOpenShot.Current;
            // Removes itself as soon as the shot object is destroyed (Unity's destroyed-object
            // check on Current) or either setting is switched off.
            if (!v || !owner || !EyesOpenShot.ShotTilt || !EyesOpenShot.WorldHold)
            { Destroy(this); return; }
            Transform nk = v.Bone("neck"), hd = v.Bone("head");
            // Missing bones skip the frame without removing the component, so capture waits until
            // they appear.
            if (!nk || !hd) return;
            // Fraction of the shot elapsed: with Dur 1.45, 0.725 s in gives 0.5; the 1.02 limit
            // leaves a small margin past the end.
            float sh = (Time.time - start) / EyesOpenShot.Dur;
            if (sh > 1.02f) { Destroy(this); return; }
            Quaternion rw = Quaternion.LookRotation(v.Fwd, Vector3.up);
            if (!captured) { captured = true;
                n0 = Quaternion.Inverse(rw) * nk.rotation;
                h0 = Quaternion.Inverse(rw) * hd.rotation; }
            // Weight goes from 0 (held pose) to 1 (animated pose) by WorldTo of the shot. With
            // 1.45 s and 0.86 that is about 1.25 s.
            float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sh / EyesOpenShot.WorldTo));
            // Saved before the neck is written, because the head is its child and changing the
            // neck changes the head's world rotation.
            Quaternion keep = hd.rotation;
            // Angle between held and animated head, used only for the trace line below.
            float sway = Quaternion.Angle(rw * h0, keep);
            nk.rotation = Quaternion.Slerp(rw * n0, nk.rotation, w);
            hd.rotation = Quaternion.Slerp(rw * h0, keep, w);
            // Only runs when a trace handler is attached.
            Combat.Trace?.Invoke("R5H sh=" + sh.ToString("0.00")
                + " w=" + w.ToString("0.00")
                + " headFromFinal=" + (sway * (1f - w)).ToString("0.0"));
        }
    }

    public sealed class EyesOpenShot : MonoBehaviour
    {
        private Camera cam;
        private CharacterBody body;
        private float start;
        private float dur = Dur;
        private Transform head;
        private Light fill;
        private float yawOff;
        private bool ok;
        /// <summary>
        /// World and default layers, used by the sphere casts and by SolidWorld.
        /// </summary>
        private static int Mask => LayerIndex.world.mask | LayerIndex.defaultLayer.mask;

        /// <summary>
        /// Last enabled shot; ShotHeadHold checks it to know a shot is still running.
        /// </summary>
        public static EyesOpenShot Current;
        /// <summary>
        /// A candidate whose view has the RevivalMouth point within KingCone degrees of the face
        /// direction loses KingPenalty; at 0 it changes nothing.
        /// </summary>
        public static float KingCone = 40f, KingPenalty = 0f;
        /// <summary>
        /// Score cost per degree of yaw: a 110 degree view loses 1.32.
        /// </summary>
        public static float YawCost = 0.012f;

        // pick a clear view around him
        public static float Dur = 1.45f, D0 = 1.0f, D1 = 0.58f, Low = 0.07f;

        public static float Fov = 24f;
        public static bool  ShotTilt = true;
        public static bool  HoldHead = false;
        public static bool  WorldHold = true;
        public static float WorldTo = 0.86f;
        public static float TiltFrom = -0.05f;
        public static float TiltTo = 0.99f;
        public static float RxnSlow = 1.0f;
        public static float RxnPow = 1.6f;
        // Extra reach past the shot distance within which renderers in
        // frame are hidden while the cam is up
        public static float HideBeyond = 5f;
        // Dark rim: fixed per-pixel opacity - never a tint
        public static bool  Vignette = true;
        /// <summary>
        /// Peak alpha of the vignette image.
        /// </summary>
        public static float VigA = 0.62f;

        /// <summary>
        /// Every renderer this shot disabled; OnDestroy turns them back on.
        /// </summary>
        private readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// The character's own renderers, which are never hidden.
        /// </summary>
        private HashSet<Renderer> own;

        /// <summary>
        /// Built once and shared by all shots.
        /// </summary>
        private static Texture2D vigTex;
        private GameObject vigGo;
        private RawImage vigImg;

        private void OnEnable()
        {
            // Runs inside AddComponent, so Current points at the new shot before Play returns.
            Current = this;
        }

        /// <summary>
        /// Fields are set right after AddComponent, before Start runs, so Start sees the body and
        /// start time.
        /// </summary>
        public static void Play(CharacterBody b)
        {
            var go = new GameObject("PainEyesOpen");
            var e = go.AddComponent<EyesOpenShot>();
            e.body = b; e.start = Time.time;
        }

        /// <summary>
        /// True when the renderer's own object has an enabled non-trigger collider on a Mask layer;
        /// such geometry is left to the sphere casts instead of being hidden.
        /// </summary>
        private static bool SolidWorld(Renderer r)
        {
            foreach (var c in r.GetComponents<Collider>())
                if (c && c.enabled && !c.isTrigger && ((1 << c.gameObject.layer) & Mask) != 0) return true;
            return false;
        }

        /// <summary>
        /// Horizontal facing; falls back to world forward when the direction is zero or nearly
        /// vertical.
        /// </summary>
        private Vector3 BodyFwd()
        {
            Vector3 f = body.characterDirection
                ? body.characterDirection.forward : body.transform.forward;
            f.y = 0f;
            return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
        }
        private Vector3 fwd0; // facing CAPTURED ONCE at creation, then locked
        private bool locked;
        private Vector3 eye0;
        private Vector3 pos0;
        private Renderer[] near;

        /// <summary>
        /// Live facing until Start locks it, fwd0 afterwards.
        /// </summary>
        private Vector3 Fwd()
        {
            return locked ? fwd0 : BodyFwd();
        }

        /// <summary>
        /// The eye point sits 6 cm above the head bone.
        /// </summary>
        private Vector3 Eye()
        {
            return head.position + Vector3.up * 0.06f;
        }
        /// <summary>
        /// Example: yaw 0 and d 1.0 give a point 1 m straight ahead of the eye and 0.07 m below it.
        /// </summary>
        private Vector3 Want(float yaw, float d)
        {
            return Eye() + Quaternion.AngleAxis(yaw, Vector3.up) * Fwd() * d
                   - Vector3.up * Low;
        }
        /// <summary>
        /// Free distance along the path for a 0.16 m sphere: the hit distance, or len + 0.15 when
        /// nothing is hit, so a result below len means blocked. A zero-length path returns 0.
        /// </summary>
        private float Clear(Vector3 from, Vector3 to)
        {
            Vector3 v = to - from;
            float len = v.magnitude;
            if (len < 1e-3f) return 0f;
            return Physics.SphereCast(from, 0.16f, v / len, out RaycastHit h,
                       len + 0.15f, Mask, QueryTriggerInteraction.Ignore)
                   ? h.distance : len + 0.15f;
        }

        // Count nearby non-solid renderers between the two points
        private int Blockers(Vector3 from, Vector3 to)
        {
            int n = 0;
            if (near == null) return 0;
            Vector3 v = to - from;
            float len = v.magnitude;
            // Guards the division when the two points coincide.
            var ray = new Ray(from, v / Mathf.Max(1e-3f, len));
            foreach (var r in near)
                if (r && r.enabled)
                {
                    // Bounds grown by 0.5 m also count renderers grazing the line; t < len + 0.1
                    // keeps only hits within the segment.
                    var b = r.bounds; b.Expand(0.5f);
                    if (b.Contains(to) || (b.IntersectRay(ray, out float t)
                            && t < len + 0.1f)) n++;
                }
            return n;
        }

        private void Start()
        {
            CharVisual rig = CharVisual.Find(body);
            head = rig ? rig.Bone("head") : null;
            // Without a head bone or body the shot is abandoned before anything is hidden or
            // created.
            if (!head || !body) { Destroy(gameObject); return; }
            // The hold gets the same start time, so both blend on the same clock.
            if (ShotTilt && WorldHold && rig)
            {
                ShotHeadHold hold = rig.gameObject.AddComponent<ShotHeadHold>();
                hold.v = rig; hold.start = start;
            }

            // Own renderers - never hide these
            own = new HashSet<Renderer>();
            Transform mt = body.modelLocator ? body.modelLocator.modelTransform : null;
            if (mt) foreach (var r in mt.GetComponentsInChildren<Renderer>(true)) own.Add(r);
            if (rig) foreach (var r in rig.GetComponentsInChildren<Renderer>(true)) own.Add(r);

            // LOCK the facing
            fwd0 = BodyFwd(); locked = true;
            // Position at lock time; LateUpdate ends the shot if the body leaves it.
            eye0 = Eye();
            pos0 = body.transform.position;
            // Small non-solid renderers close to the face
            Vector3 c = eye0;
            var list = new List<Renderer>();
            foreach (var r in Object.FindObjectsOfType<Renderer>())
                if (r && r.enabled && !own.Contains(r)
                      && !(r is ParticleSystemRenderer) && !(r is TrailRenderer)
                      && !(r is LineRenderer))
                {
                    Bounds bR = r.bounds;
                    // Skips bounds with a diagonal over 20 m, anything over 3 m from the eye (9 is
                    // 3 squared), and solid world geometry.
                    if (bR.size.magnitude > 20f) continue;
                    if (bR.SqrDistance(c) > 9f) continue;
                    if (SolidWorld(r)) continue;
                    list.Add(r);
                }
            near = list.ToArray();

            // chosen ONCE
            Vector3? king = PathActor.RevivalMouth(body);
            // Very low start so the first candidate that passes is taken.
            float best = -1e9f;
            // Front views come first, and ties keep the earlier yaw because only a strictly higher
            // score replaces it.
            foreach (float yaw in new float[] { 0f, 35f, -35f, 70f, -70f, 110f, -110f, 180f })
            {
                Vector3 w = Want(yaw, D0);
                float free = Clear(c, w);
                // A view needs at least 0.5 m of free space.
                if (free < 0.5f) continue;
                // Example: yaw 35, unblocked (free 1.15) and one blocker: 1.15 - 0.6 - 0.42 =
                // 0.13.
                float s = free - Blockers(c, w) * 0.6f - Mathf.Abs(yaw) * YawCost;
                if (king.HasValue && Vector3.Angle(c - w, king.Value - w) < KingCone)
                    s -= KingPenalty;
                if (s > best) { best = s; yawOff = yaw; ok = true; }
            }
            // ok stays false when every candidate has under 0.5 m of free space.
            if (!ok) { Plugin.Log.LogInfo("PAIN_EYESHOT skipped (no clear view of the face)"); Destroy(gameObject); return; }

            // PRE-HIDE nearby renderers straddling the face->camera view
            Vector3 shotPos = Want(yawOff, D0);
            var vr = new Ray(c, (shotPos - c).normalized);
            float vLen = (shotPos - c).magnitude;
            // Horizontal side axis across the view, used to spread sample points around the face.
            Vector3 up = Vector3.up, left = Vector3.Cross(up, (c - shotPos).normalized).normalized;
            foreach (var r in near)
            {
                Bounds b2 = r.bounds; b2.Expand(0.5f);
                bool blk = b2.Contains(shotPos) || (b2.IntersectRay(vr, out float t)
                                                  && t < vLen + 0.1f);
                // Also casts nine rays from the camera point to a grid around the face, 0.5 m to
                // each side and from 0.4 m below to 0.35 m above, against bounds grown by only 0.2
                // m.
                if (!blk) { foreach (float dx in new float[] { -0.5f, 0f, 0.5f })
                              foreach (float dy in new float[] { -0.4f, 0f, 0.35f})
                              {
                                  Vector3 m = c + left * dx + up * dy;
                                  Bounds b3 = r.bounds; b3.Expand(0.2f);
                                  if (!b3.IntersectRay(
                                          new Ray(shotPos, (m - shotPos).normalized), out float t2)
                                      || t2 >= (m - shotPos).magnitude + 0.1f) continue;
                                  blk = true; break;
                              } }
                if (!blk) continue;
                r.enabled = false; hidden.Add(r);
            }

            // Revival actors of this kind owned by the body are hidden for the whole shot.
            foreach (PathActor actor in PathActors.Live)
                if (actor && actor.revival && actor.owner == body && actor.Kind == ActorKind.Naraka)
                {
                    foreach (Renderer r in actor.BodyRenderers())
                        if (r && r.enabled)
                        {
                            r.enabled = false;
                            hidden.Add(r);
                        }
                }
            // Lists at most the first four hidden names.
            Plugin.Log.LogInfo("PAIN_EYESHOT yaw=" + yawOff.ToString("0")
                + " near=" + near.Length + " hidden=" + hidden.Count
                + (hidden.Count > 0 ? " (" + string.Join(",",
                    hidden.GetRange(0, Mathf.Min(4, hidden.Count)).ConvertAll(x => x.name)
                    .ToArray()) + ")" : ""));

            // On this object, so moving the transform moves the camera.
            cam = gameObject.AddComponent<Camera>();
            cam.depth = 119f;                   // above the game camera only
            cam.fieldOfView = Fov;
            cam.nearClipPlane = 0.03f;          // tracks actual distance in LateUpdate
            cam.farClipPlane = 300f;
            cam.clearFlags = CameraClearFlags.Skybox;
            // Stays off until the first LateUpdate has placed it, so no frame renders from the
            // spawn point.
            cam.enabled = false;

            // Copy the game camera's rendering pipeline
            Camera gm = Fx.Cam();
            // Without a game camera the new camera keeps Unity's defaults.
            if (gm)
            {
                cam.cullingMask = gm.cullingMask;
                cam.renderingPath = gm.renderingPath;
                cam.allowHDR = gm.allowHDR;
            }
            // The light has its own object, so OnDestroy removes it explicitly; it stays off until
            // positioned.
            var fo = new GameObject("eyesFill");
            fill = fo.AddComponent<Light>();
            fill.type = LightType.Point;
            fill.range = 2.2f; fill.intensity = 1.6f;
            fill.color = new Color(1f, 0.9f, 0.82f);
            fill.shadows = LightShadows.None;
            fill.enabled = false;
        }

        /// <summary>
        /// Next time HideInFrame may run.
        /// </summary>
        private float nextHide;

        private void LateUpdate()
        {
            float p = Time.time - start;
            // Ends after dur seconds, when no view was chosen, or when the body or head is gone.
            if (!ok || p > dur || !body || !head) { Destroy(gameObject); return; }
            Vector3 eye = Eye();
            // Cut only if HE moved
            if ((body.transform.position - pos0).sqrMagnitude > 0.09f
                || Vector3.Angle(BodyFwd(), fwd0) > 25f)
            { Plugin.Log.LogInfo("PAIN_EYESHOT cut (he moved)"); Destroy(gameObject); return; }

            // Pull back to the covering-face distance, never through a wall
            float want01 = Mathf.SmoothStep(0f, 1f, p / dur);
            float d = Mathf.Lerp(D0, D1, want01);
            Vector3 w = Want(yawOff, d);
            float free = Clear(eye, w);
            // Stops 0.12 m short of a hit; free 0.5 gives d 0.38 and continues, free 0.45 gives
            // 0.33 and ends the shot.
            if (free < d)
            {
                d = free - 0.12f;
                if (d < 0.35f)
                    { Plugin.Log.LogInfo("PAIN_EYESHOT cut (blocked at " + free.ToString("0.00") + " m)"); Destroy(gameObject); return; }
                w = Want(yawOff, d);
            }

            // Checked every frame so actors appearing mid-shot are hidden too; only enabled
            // renderers are added.
            foreach (PathActor actor in PathActors.Live)
                if (actor && actor.owner == body)
                    foreach (Renderer r in actor.BodyRenderers())
                        if (r && r.enabled)
                        {
                            r.enabled = false;
                            hidden.Add(r);
                        }

            transform.position = w;
            transform.LookAt(eye);

            // Runs at most every 0.15 s, after the transform is placed so the frustum matches this
            // frame.
            if (cam && Time.time >= nextHide)
            {
                nextHide = Time.time + 0.15f;
                HideInFrame(d);
            }

            // warm fill from the camera side
            if (fill)
            {
                // 35% of the way from camera to eye and 0.25 m higher.
                fill.transform.position = Vector3.Lerp(w, eye, 0.35f) + Vector3.up * 0.25f;
                fill.enabled = true;
            }
            if (cam)
            {
                // Near plane follows the distance: d 0.5 gives 0.3, d 0.79 clamps to 0.42.
                cam.nearClipPlane = Mathf.Clamp(d - 0.2f, 0.03f, 0.42f);
                if (!cam.enabled) cam.enabled = true;
            }
            Vig(p);
        }

        /// <summary>
        /// Hides, for this frame's frustum, other characters' renderers within d + HideBeyond of
        /// the camera, this body's revival actors at any distance, and particle renderers in range;
        /// all are added to hidden.
        /// </summary>
        private void HideInFrame(float d)
        {
            Plane[] fru = GeometryUtility.CalculateFrustumPlanes(cam);
            float hideRange = d + HideBeyond;
            Vector3 ec = cam.transform.position;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                if (b && b != body && b.modelLocator && b.modelLocator.modelTransform)
                    foreach (Renderer r in b.modelLocator.modelTransform.GetComponentsInChildren<Renderer>())
                        if (r && r.enabled && !own.Contains(r))
                        {
                            Bounds rb = r.bounds;
                            if (rb.SqrDistance(ec) > hideRange * hideRange) continue;
                            if (!GeometryUtility.TestPlanesAABB(fru, rb)) continue;   // behind/beside the eye: never a wall between
                            r.enabled = false;
                            hidden.Add(r);
                        }
            foreach (PathActor actor in PathActors.Live)
                if (actor && actor.revival && actor.owner == body)
                    foreach (Renderer r in actor.GetComponentsInChildren<Renderer>())
                        if (r && r.enabled)
                        {
                            Bounds rb = r.bounds;
                            if (!GeometryUtility.TestPlanesAABB(fru, rb)) continue;   // behind/beside the eye: never a wall between
                            r.enabled = false;
                            hidden.Add(r);
                        }
            foreach (ParticleSystemRenderer r in Object.FindObjectsOfType<ParticleSystemRenderer>())
                if (r && r.enabled && !own.Contains(r))
                {
                    Bounds rb = r.bounds;
                    if (rb.SqrDistance(ec) > hideRange * hideRange) continue;
                    if (!GeometryUtility.TestPlanesAABB(fru, rb)) continue;
                    r.enabled = false;
                    hidden.Add(r);
                }
        }

        /// <summary>
        /// Radial alpha mask: 0 inside radius 0.55, rising to 1 by 1.3. Horizontal distance is
        /// scaled by 0.8, so a side edge midpoint reaches about 0.44 and a top edge midpoint about
        /// 0.65.
        /// </summary>
        private static Texture2D VigTex
        {
            get
            {
                if (vigTex) return vigTex;
                var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                tex.wrapMode = TextureWrapMode.Clamp;
                // Cached before the pixels are filled.
                vigTex = tex;
                var px = new Color[128 * 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        float dx = (x / 127f - 0.5f) * 2f;
                        float dy = (y / 127f - 0.5f) * 2f;
                        float rad = Mathf.Sqrt(dx * dx * 0.8f + dy * dy);
                        px[y * 128 + x] = new Color(0f, 0f, 0f,
                            Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((rad - 0.55f) / 0.75f)));
                    }
                vigTex.SetPixels(px);
                vigTex.Apply();
                return vigTex;
            }
        }

        /// <summary>
        /// Builds the overlay on first use; alpha ramps in over the first 0.2 s and out over the
        /// last, so t 0.1 gives 0.31.
        /// </summary>
        private void Vig(float t)
        {
            if (!Vignette) return;
            if (!vigGo)
            {
                vigGo = new GameObject("PainEyesVignette");
                Canvas cv = vigGo.AddComponent<Canvas>();
                cv.renderMode = RenderMode.ScreenSpaceOverlay;
                // High sorting order draws it above canvases with lower values.
                cv.sortingOrder = 31990;
                vigImg = new GameObject("v").AddComponent<RawImage>();
                vigImg.transform.SetParent(vigGo.transform, false);
                RectTransform rt = vigImg.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                vigImg.texture = VigTex;
                // Keeps the overlay from catching UI clicks.
                vigImg.raycastTarget = false;
            }
            float a = VigA * Mathf.Clamp01(t / 0.2f) * Mathf.Clamp01((dur - t) / 0.2f);
            vigImg.color = new Color(1f, 1f, 1f, a);
        }

        /// <summary>
        /// The camera goes with this object; the light and vignette live on separate objects and
        /// are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Renderer r in hidden)
                if (r) r.enabled = true;
            hidden.Clear();
            if (fill) Destroy(fill.gameObject);
            if (vigGo) Destroy(vigGo);
        }
    }
}
