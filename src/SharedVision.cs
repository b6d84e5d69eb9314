/*
 * Two client-side behaviours live here. SharedVision is a single persistent component. Four times
 * a second it gathers "eye" points from the minions and satellites owned by the local player, but
 * only while that player is Pain. It tags each targetable, non-neutral body that an eye can see
 * within Range. Every frame it places a pooled, camera-facing dot over each tagged body, fades it
 * after its linger time and recycles it. ShinraCharge is the hold state of the secondary skill:
 * held time sets a level, cataK blends a procedural arm pose into a held gesture, and on release
 * or timeout the authority switches to ShinraRelease with the level, aim and optional target.
 */
using System.Collections.Generic;
using EntityStates;
using RoR2;
using UnityEngine;
namespace PainMod
{
    // Pain "sees" visible enemies through his minions and satellites, which tag them for the Pain player (violet).
    // Client-side (per local Pain viewer), no networking.
    public sealed class SharedVision : MonoBehaviour
    {
        /// <summary>
        /// Range is compared squared against the eye-to-core distance. Linger is how long a tag
        /// lasts after its last sighting, and Update adds a 0.6s fade on top. For example, a
        /// sighting at t=10 sets seenUntil=14, the dot fades from 14 to 14.6 and is removed after
        /// 14.6.
        /// </summary>
        public static float Range = 38f, Linger = 4f;
        /// <summary>
        /// Caps how many bodies can hold a mark. Once the cap is reached, new bodies are skipped,
        /// but bodies already marked still get their time refreshed.
        /// </summary>
        public static int Max = 40;
        /// <summary>
        /// inst makes Install run only once. dotMat is built on first use and shared by every dot.
        /// </summary>
        private static SharedVision inst; private static Material dotMat;
        /// <summary>
        /// Each Mark owns its dot transforms until Update returns them to the pool and removes the
        /// entry.
        /// </summary>
        private readonly Dictionary<CharacterBody, Mark> marks = new Dictionary<CharacterBody, Mark>();
        /// <summary>
        /// Holds deactivated dot transforms for reuse, so marks that come and go don't keep
        /// creating quads.
        /// </summary>
        private readonly Stack<Transform> pool = new Stack<Transform>();
        private readonly List<CharacterBody> deadBuf = new List<CharacterBody>();
        /// <summary>
        /// Holds one point, and Scan gives every mark exactly one dot, so dots[i] always has a
        /// matching pts[i]. A mark with more dots would read past this buffer.
        /// </summary>
        private readonly Vector3[] ptsBuf = new Vector3[1];
        private readonly List<Vector3> eyesBuf = new List<Vector3>();
        private float nextScan;
        private sealed class Mark { public CharacterBody b; public float seenUntil; public Transform[] dots; }
        /// <summary>
        /// Does nothing if already installed. The object is kept across scene loads, so marks and
        /// the pool persist for the session.
        /// </summary>
        public static void Install()
        {
            if (inst) return;
            GameObject go = new GameObject("PainSharedVision");
            Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<SharedVision>();
        }
        private static Material Mat { get
        {
            // Built on first access and rebuilt if the material was destroyed. Every dot from
            // Dot() shares this one instance.
            if (!dotMat) { dotMat = Fx.Additive(Fx.Soft); dotMat.SetInt("_ZTest", 8); dotMat.renderQueue = 4000; dotMat.SetColor("_TintColor", new Color(0.72f, 0.6f, 1f, 0.9f)); }
            return dotMat;
        } }
        private Transform Dot()
        {
            // A pooled dot is reactivated before reuse because Update deactivates dots when it
            // returns them. Otherwise a new quad is created as a child of this object.
            if (pool.Count > 0) { Transform t = pool.Pop(); t.gameObject.SetActive(true); return t; }
            return Fx.Quad(transform, Mat, "PainVisionDot").transform;
        }
        private void Update()
        {
            LocalUser lu = LocalUserManager.GetFirstLocalUser();
            CharacterBody me = lu != null ? lu.cachedBody : null;
            // Scanning is throttled to every 0.25s, while the dot positions and fading below still
            // run every frame.
            if (Time.time >= nextScan) { nextScan = Time.time + 0.25f; Scan(me); }
            // Falls back to Camera.main when there is no local user or camera rig.
            Camera cam = lu != null && lu.cameraRigController ? lu.cameraRigController.sceneCam : Camera.main;
            // Expired keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<CharacterBody> dead = deadBuf; dead.Clear();
            foreach (KeyValuePair<CharacterBody, Mark> kv in marks)
            {
                Mark m = kv.Value;
                // A mark expires when its body is gone, has no health component, is dead, or is
                // more than 0.6s past seenUntil.
                if (!m.b || !m.b.healthComponent || !m.b.healthComponent.alive || Time.time > m.seenUntil + 0.6f) { dead.Add(kv.Key); continue; }
                // The first factor stays at 1 until seenUntil, then falls linearly to 0 over 0.6s;
                // for example, 0.3s after seenUntil gives (0.6-0.3)/0.6 = 0.5. The second factor
                // pulses between 0.5 and 1, with a phase taken from the instance ID so that nearby
                // dots don't pulse in step.
                float fade = Mathf.Clamp01((m.seenUntil + 0.6f - Time.time) / 0.6f) * (0.75f + 0.25f * Mathf.Sin(Time.time * 4f + m.b.GetInstanceID()));
                // The radius is clamped to 0.4–4, so the dot sits 0.08–0.8 above the core. A body
                // of radius 10 is treated as 4 and gets its dot 0.8 up.
                Vector3 c = m.b.corePosition; float rad = Mathf.Clamp(m.b.radius, 0.4f, 4f);
                Vector3[] pts = ptsBuf;
                pts[0] = c + Vector3.up * rad * 0.2f;
                for (int i = 0; i < m.dots.Length; i++)
                {
                    Transform d = m.dots[i]; d.position = pts[i];
                    // Copying the camera rotation makes the quad face the camera.
                    if (cam) d.rotation = cam.transform.rotation;
                    float camDist = cam ? Vector3.Distance(cam.transform.position, pts[i]) : 10f;
                    // Scale grows with camera distance so the dot keeps a similar size on screen;
                    // 20m gives 0.3. The clamp takes effect below 10m and above about 73m. With no
                    // camera, the 10m fallback gives the minimum size of 0.15.
                    d.localScale = Vector3.one * Mathf.Clamp(camDist * 0.015f, 0.15f, 1.1f) * fade;
                }
            }
            foreach (CharacterBody b in dead)
            {
                // Dots are deactivated and pushed for reuse by Dot() rather than destroyed.
                foreach (Transform d in marks[b].dots) { d.gameObject.SetActive(false); pool.Push(d); }
                marks.Remove(b);
            }
        }
        private void Scan(CharacterBody me)
        {
            // When the local body is missing or isn't Pain, nothing gets refreshed, so existing
            // marks simply run out in Update.
            if (!me || !Revival.IsPain(me)) return;
            List<Vector3> eyes = eyesBuf; eyes.Clear();
            // Owned actors see from above their feet, 3.0 up for the Dog kind and 1.6 for the
            // rest. Satellites see from their own position.
            foreach (PathActor a in PathActors.Live)
                if (a && a.owner == me) eyes.Add(a.transform.position + Vector3.up * (a.Kind == ActorKind.Dog ? 3.0f : 1.6f));
            foreach (ChibakuSatellite s in ChibakuEvent.Live)
                if (s && s.owner == me) eyes.Add(s.transform.position);
            // With no eyes, no body can be tagged, so the body loop is skipped.
            if (eyes.Count == 0) return;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                // Skips bodies that Combat.TargetBody rejects for this player, then skips any body
                // on the neutral team.
                if (!b || !Combat.TargetBody(b, me)) continue;
                if (b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Neutral) continue;
                // One eye within range and with line of sight is enough. The break after
                // refreshing stops later eyes from repeating the work.
                foreach (Vector3 e in eyes)
                {
                    if ((b.corePosition - e).sqrMagnitude > Range * Range) continue;
                    if (!Combat.Visible(e, b.corePosition)) continue;   // pillars etc. block
                    Mark m;
                    if (!marks.TryGetValue(b, out m))
                    {
                        // At the cap, this body stays untracked for this scan. It can be picked up
                        // on a later scan once other marks have expired.
                        if (marks.Count >= Max) break;
                        m = new Mark { b = b, dots = new[] { Dot() } };
                        marks[b] = m;
                    }
                    m.seenUntil = Time.time + Linger;
                    break;
                }
            }
        }
    }

    // Shinra Tensei charge: hold the secondary skill. Full body up, palm rises from the hip to forward-up until it stops.
    public sealed class ShinraCharge : BaseSkillState
    {
        /// <summary>
        /// CataV is the degrees each raised arm tilts from vertical about the forward axis,
        /// CataReach is the shoulder-to-hand length, and CataFwd is the forward lean of the raised
        /// direction; these are used by the bent-arm CataArms path. RaiseTopF is the clip frame
        /// held while charging normally.
        /// </summary>
        public static float CataV = 42f, CataReach = 0.58f, CataFwd = 0.30f, RaiseTopF = 4f;
        public static bool StraightArms = true;
        /// <summary>
        /// These are the CataArmsStraight equivalents. CataStraight scales the measured arm length
        /// just under full, so the IK target stays slightly inside reach.
        /// </summary>
        public static float CataStraight = 0.998f, CataArmsV = 45f, CataArmsFwd = 0.18f;
        public static float HeadLevel = 1f;
        private Gesture gest;
        /// <summary>
        /// Starts at 0, so the first FixedUpdate sets it to level 1 without any effect. Later
        /// changes play the step or full sound and burst.
        /// </summary>
        private int shownLevel;
        private uint chargeSound;
        private bool released;
        /// <summary>
        /// cataK is the blend weight from 0 to 1 for the catastrophic arm pose, eased toward 1 or 0
        /// depending on cataOn.
        /// </summary>
        private float cataK;
        private bool cataOn;
        /// <summary>
        /// Static, so log throttling is shared between both arm routines and every instance.
        /// </summary>
        private static float nextRiseLog;
        public float Held { get { return fixedAge; } }
        /// <summary>
        /// The level is chosen from held time against the tuning thresholds. For example, with L2
        /// at 0.5s and L3 at 1.2s, holding for 0.8s gives level 2.
        /// </summary>
        public int Level { get { return fixedAge >= Tuning.ShinraL3Time.Value ? 3 : fixedAge >= Tuning.ShinraL2Time.Value ? 2 : 1; } }
        /// <summary>
        /// Also requires level 3. A catastrophic release is sent as level 4.
        /// </summary>
        public bool Catastrophic { get { return Level == 3 && Catastrophe.Available(characterBody); } }
        /// <summary>
        /// k is the blend weight and u is the rise progress. w mixes u with 25% of its smoothstep:
        /// u=0.25 gives a smoothstep of 0.156 and w≈0.227. The left palm target moves from low in
        /// front of the shoulder to a point 0.62 out, forward and up.
        /// </summary>
        public static void PalmRise(CharVisual v, float k, float u)
        {
            if (!v || k <= 0.001f) return;
            Vector3 fwd = v.Fwd, right = Vector3.Cross(Vector3.up, fwd);
            Transform l = v.Bone("l upperarm"); if (!l) return; Vector3 p = l.position;
            float w = Mathf.Lerp(u, u * u * (3f - 2f * u), 0.25f);
            Vector3 start = p + (fwd * 0.30f + Vector3.down * 0.30f - right * 0.10f);
            Vector3 end = p + (fwd * 0.87f + Vector3.up * 0.50f).normalized * 0.62f - right * 0.05f;
            v.ArmTo("l", Vector3.Lerp(start, end, w), p - right * 0.45f + Vector3.down * 0.35f, k, fwd);
        }
        // quadril+costela quadrados na frente
        public static void Square(CharVisual v, float k)
        {
            // First turns the pelvis about vertical so the line between the thighs matches right.
            // Then it yaws and rolls the chest so the shoulder line matches right, each scaled by
            // k.
            if (!v || k <= 0.001f) return;
            Vector3 fwd = v.Fwd, right = Vector3.Cross(Vector3.up, fwd);
            Transform pel = v.Bone("pelvis"), lt = v.Bone("l thigh"), rt = v.Bone("r thigh");
            if (pel && lt && rt)
            {
                Vector3 hip = rt.position - lt.position; hip.y = 0;
                // A near-zero horizontal hip vector has no usable direction for SignedAngle, so
                // the turn is skipped.
                if (hip.sqrMagnitude > 0.0001f) pel.RotateAround(pel.position, Vector3.up, Vector3.SignedAngle(hip, right, Vector3.up) * k);
            }
            Transform chest = v.Bone("spine1"), lUp = v.Bone("l upperarm"), rUp = v.Bone("r upperarm");
            if (chest && lUp && rUp)
            {
                Vector3 sh = rUp.position - lUp.position; Vector3 flat = sh; flat.y = 0;
                if (flat.sqrMagnitude > 0.0001f) chest.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(flat, right, Vector3.up) * k, Vector3.up) * chest.rotation;
                // The shoulder vector is recomputed after the yaw, because rotating the chest
                // moves its child upper arms. The roll therefore corrects what is left over.
                sh = Vector3.ProjectOnPlane(rUp.position - lUp.position, fwd);
                if (sh.sqrMagnitude > 0.0001f) chest.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(sh, right, fwd) * k, fwd) * chest.rotation;
            }
        }
        // Catastrophic Tensei: os dois bracos sobem do repouso ate o topo de um cone amplo; o slam baixa os bracos pra frente.
        public static void CataArms(CharVisual v, float k, float up, float slam)
        {
            // The straight-arm variant replaces this whole routine whenever StraightArms is set.
            if (StraightArms) { CataArmsStraight(v, k, up, slam); return; }
            if (!v || k <= 0.001f) return;
            Vector3 fwd = v.Fwd, right = Vector3.Cross(Vector3.up, fwd);
            Square(v, k); v.LevelHead(k * HeadLevel); // cabeca vira pra frente
            // Smoothstep of the rise progress: up=0.25 gives 0.156 and up=0.5 gives 0.5, so the
            // arms ease in and out of the rise.
            float eo = up * up * (3f - 2f * up);
            foreach (string s in new[] { "l", "r" })
            {
                float sgn = s == "l" ? -1f : 1f;
                Transform ua = v.Bone(s + " upperarm");
                if (ua)
                {
                    Vector3 p = ua.position;
                    // Vertical is tilted by ∓CataV about forward, in mirror for the two sides, so
                    // the arms spread into a V. It is then leaned forward by CataFwd.
                    Vector3 top = (Quaternion.AngleAxis(-sgn * CataV, fwd) * Vector3.up + fwd * CataFwd).normalized;
                    float len = CataReach;
                    Vector3 rest = (Vector3.down + right * sgn * 0.12f + fwd * 0.1f).normalized;
                    Vector3 c = p + Vector3.Slerp(rest, top, eo) * len;
                    Vector3 low = p + (fwd * 0.82f + Vector3.down * 0.57f + right * sgn * 0.1f).normalized * len;
                    // slam goes from 0 to 1 and moves each hand from the raised pose to the low
                    // forward pose. The elbow hint and palm direction blend with it.
                    Vector3 target = Vector3.Lerp(c, low, slam);
                    Vector3 elbow = p + right * sgn * 0.4f + Vector3.Lerp(Vector3.back * 0.6f, Vector3.up * 0.3f + Vector3.back * 0.2f, slam);
                    v.ArmTo(s, target, elbow, k, Vector3.Lerp(fwd, Vector3.down, slam));
                }
            }
            // slam: impacto seco — enrijece o tronco e peso pra frente
            if (slam > 0.001f)
            {
                // At full slam and k, spine1 bends 22° and spine bends 8° about the right axis.
                Transform sp = v.Bone("spine1"); if (sp) sp.rotation = Quaternion.AngleAxis(22f * slam * k, right) * sp.rotation;
                Transform sp0 = v.Bone("spine"); if (sp0) sp0.rotation = Quaternion.AngleAxis(8f * slam * k, right) * sp0.rotation;
            }
            // cabeça por último: pega a posição já defletida pelo braço
            float hr = v.LevelHead(k * HeadLevel, false);
            // Logging happens at most every 0.5s. With Combat.Trace unset, the null-conditional
            // call skips it.
            if (Time.time >= nextRiseLog)
            {
                nextRiseLog = Time.time + 0.5f;
                Combat.Trace?.Invoke("CATA_HEAD rollRemoved=" + hr.ToString("0.0") + " k=" + k.ToString("0.00") + " up=" + up.ToString("0.00") + " slam=" + slam.ToString("0.00") + " " + CataSym(v));
            }
        }
        // quadra so a caixa do peito: o primeiro osso entre spine2/spine3/neck acima do ombro
        private static void SquareChest(CharVisual v, float k)
        {
            // Only the first of spine2, spine3 or neck that is an ancestor of the left upper arm
            // gets turned. Turning it moves both shoulders, and the return stops a second bone
            // from also being corrected.
            Vector3 fwd = v.Fwd, right = Vector3.Cross(Vector3.up, fwd);
            Transform lU = v.Bone("l upperarm"), rU = v.Bone("r upperarm");
            if (!lU || !rU) return;
            foreach (string nm in new[] { "spine2", "spine3", "neck" })
            {
                Transform t = v.Bone(nm);
                if (!t || !lU.IsChildOf(t)) continue;
                Vector3 sh = rU.position - lU.position; Vector3 flat = sh; flat.y = 0;
                if (flat.sqrMagnitude > 0.0001f) t.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(flat, right, Vector3.up) * k, Vector3.up) * t.rotation;
                sh = Vector3.ProjectOnPlane(rU.position - lU.position, fwd);
                if (sh.sqrMagnitude > 0.0001f) t.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(sh, right, fwd) * k, fwd) * t.rotation;
                return;
            }
        }
        /// <summary>
        /// Averages the unit directions from the hand to each child bone that isn't at the same
        /// position. It returns zero when there are no usable children or their directions cancel
        /// out.
        /// </summary>
        private static Vector3 FingerDir(Transform ha)
        {
            if (!ha || ha.childCount == 0) return Vector3.zero;
            Vector3 sum = Vector3.zero; int n = 0;
            for (int i = 0; i < ha.childCount; i++)
            {
                Transform c = ha.GetChild(i); if (!c) continue;
                Vector3 d = c.position - ha.position;
                if (d.sqrMagnitude < 1e-6f) continue;
                sum += d.normalized; n++;
            }
            if (n <= 0 || sum.sqrMagnitude <= 1e-6f) return Vector3.zero;
            return sum.normalized; // media das filhas
        }
        /// <summary>
        /// First swings the hand so its finger direction lines up with the forearm-to-hand axis,
        /// scaled by k through a Slerp from identity. Then it twists the hand about that axis so
        /// the hand's up points toward palmTo.
        /// </summary>
        private static void StraightWrist(CharVisual v, string side, Vector3 palmTo, float k)
        {
            Transform fa = v.Bone(side + " forearm"), ha = v.Bone(side + " hand");
            if (!fa || !ha || k <= 0.001f) return;
            Vector3 fi = FingerDir(ha);
            Vector3 ax = (ha.position - fa.position).normalized;
            if (fi == Vector3.zero) return;
            ha.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(fi, ax), k) * ha.rotation;
            Vector3 handUp = Vector3.ProjectOnPlane(ha.rotation * Vector3.up, ax), want = Vector3.ProjectOnPlane(palmTo, ax);
            if (handUp.sqrMagnitude > 0.0001f && want.sqrMagnitude > 0.0001f)
                ha.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(handUp, want, ax) * k, ax) * ha.rotation;
        }
        /// <summary>
        /// Unlike CataArms, the arm length here is measured from the bones, and each arm's path is
        /// built around a pivot on the shoulder line. The body is squared before the shoulder
        /// positions are read, so the pivots reflect the corrected torso.
        /// </summary>
        public static void CataArmsStraight(CharVisual v, float k, float up, float slam)
        {
            if (!v || k <= 0.001f) return;
            Vector3 fwd = v.Fwd, right = Vector3.Cross(Vector3.up, fwd);
            v.LevelHead(k * HeadLevel);
            Square(v, k);
            SquareChest(v, k);
            float eo = up * up * (3f - 2f * up);
            Transform ulA = v.Bone("l upperarm"), urA = v.Bone("r upperarm");
            if (!ulA || !urA) return;
            Vector3 mid = (ulA.position + urA.position) * 0.5f;
            // This value is signed. Using its absolute value puts each pivot at mid ± half the
            // shoulder width along right, for example ±0.2 for shoulders 0.4 apart.
            float halfSh = Vector3.Dot(urA.position - ulA.position, right) * 0.5f;
            foreach (string s in new[] { "l", "r" })
            {
                float sgn = s == "l" ? -1f : 1f;
                Transform ua = v.Bone(s + " upperarm"), fa = v.Bone(s + " forearm"), ha = v.Bone(s + " hand");
                if (!ua || !fa || !ha) continue;
                Vector3 alv = mid + right * sgn * Mathf.Abs(halfSh);                       // alavanca no eixo do ombro
                // For example, an upper arm of 0.30 and a forearm of 0.28 give 0.58 × 0.998 ≈
                // 0.579.
                float len = ((fa.position - ua.position).magnitude + (ha.position - fa.position).magnitude) * CataStraight;
                Vector3 top = (Quaternion.AngleAxis(-sgn * CataArmsV, fwd) * Vector3.up + fwd * CataArmsFwd).normalized;
                Vector3 rest = (Vector3.down + right * sgn * 0.12f + fwd * 0.1f).normalized;
                Vector3 c = alv + Vector3.Slerp(rest, top, eo) * len;
                Vector3 low = alv + (fwd * 0.82f + Vector3.down * 0.57f + right * sgn * 0.1f).normalized * len;
                // The path point is built around the pivot and then shifted by the shoulder's
                // offset from it, so the target stays relative to the real upper arm.
                Vector3 target = Vector3.Lerp(c, low, slam) + (ua.position - alv);
                Vector3 elbow = ua.position + right * sgn * 0.4f + Vector3.Lerp(Vector3.back * 0.6f, Vector3.up * 0.3f + Vector3.back * 0.2f, slam);
                v.ArmTo(s, target, elbow, k, Vector3.Lerp(fwd, Vector3.down, slam));
                StraightWrist(v, s, Vector3.Lerp(fwd, Vector3.down, slam), k);   // mão esticada
            }
            // slam: impacto seco
            if (slam > 0.001f)
            {
                Transform sp = v.Bone("spine1"); if (sp) sp.rotation = Quaternion.AngleAxis(22f * slam * k, right) * sp.rotation;
                Transform sp0 = v.Bone("spine"); if (sp0) sp0.rotation = Quaternion.AngleAxis(8f * slam * k, right) * sp0.rotation;
            }
            float hr = v.LevelHead(k * HeadLevel, false);
            if (Time.time >= nextRiseLog)
            {
                nextRiseLog = Time.time + 0.5f;
                Combat.Trace?.Invoke("CATA_HEAD rollRemoved=" + hr.ToString("0.0") + " k=" + k.ToString("0.00") + " up=" + up.ToString("0.00") + " slam=" + slam.ToString("0.00") + " " + CataSym(v));
            }
        }
        // Simetria/eixo do corpo (dev/log): tronco, ombros, quadril e angulos de cada braco.
        public static string CataSym(CharVisual v)
        {
            // Returns an empty string when the visual or either upper arm is missing.
            if (!v) return "";
            Vector3 fwd = v.Fwd, right = Vector3.Cross(Vector3.up, fwd);
            Transform ulA = v.Bone("l upperarm"), urA = v.Bone("r upperarm");
            if (!ulA || !urA) return "";
            Vector3 sh = urA.position - ulA.position;
            Vector3 flat = sh; flat.y = 0;
            // Gives 0 when the horizontal shoulder line lies along right.
            float torsoYaw = Vector3.SignedAngle(flat, right, Vector3.up);
            float shoulderRoll = Vector3.SignedAngle(Vector3.ProjectOnPlane(sh, fwd), right, fwd);
            Transform lt = v.Bone("l thigh"), rt = v.Bone("r thigh");
            float hipYaw = 0f;
            if (lt && rt) { Vector3 hip = rt.position - lt.position; hip.y = 0; hipYaw = Vector3.SignedAngle(hip, right, Vector3.up); }
            string o = "SYM torsoYaw=" + torsoYaw.ToString("0.0") + " shoulderRoll=" + shoulderRoll.ToString("0.0") + " hipYaw=" + hipYaw.ToString("0.0");
            foreach (string s in new[] { "l", "r" })
            {
                Transform ua = v.Bone(s + " upperarm"), fa = v.Bone(s + " forearm"), ha = v.Bone(s + " hand");
                if (!ua || !fa || !ha) continue;
                Vector3 at = ha.position - ua.position;
                float vert = Vector3.Angle(Vector3.ProjectOnPlane(at, fwd), Vector3.up);
                // The signed angle to up about right is negated.
                float fwdDgr = Vector3.SignedAngle(Vector3.ProjectOnPlane(at, right), Vector3.up, right) * -1f;
                // Reads 0 for a straight arm and grows as the elbow bends; a 90° inner angle reads
                // 90.
                float elbow = 180f - Vector3.Angle(ua.position - fa.position, ha.position - fa.position);
                Vector3 fi = FingerDir(ha);
                float wrist = fi == Vector3.zero ? -1f : Vector3.Angle(ha.position - fa.position, fi);  // -1 = a mao nao tem osso filho
                o += " " + s + "[fromVert=" + vert.ToString("0.0") + " fwd=" + fwdDgr.ToString("0.0") + " elbow=" + elbow.ToString("0.0") + " wrist=" + wrist.ToString("0.0") + "]";
            }
            return o;
        }
        /// <summary>
        /// Applies ComboSlow using 6 and the charge-move tuning value, which OnExit clears unless
        /// the next state is ShinraRelease. The normal gesture holds RaiseTopF and fades in over
        /// the whole charge, at least 0.32s, keeping that fade. The catastrophic one holds frame 10
        /// and fades in within 0.2s.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(3f);
            StartAimMode(2f, false);
            ComboSlow.Set(characterBody, 6f, Tuning.ShinraChargeMove.Value);
            CharVisual v = CharVisual.Find(characterBody);
            if (v && v.Anim && v.Anim["skl1_s"])
            {
                float len = Mathf.Max(0.32f, Tuning.ShinraL3Time.Value);
                bool cata = Catastrophe.Available(characterBody);
                if (!cata)
                {
                    gest = new Gesture { clip = "skl1_s", startF = RaiseTopF, endF = RaiseTopF,
                        playSeconds = len, duration = 30f, fadeIn = len, fadePow = 1.15f, fadeOut = 0.12f, fullBodyWhenStill = true };
                }
                else
                {
                    gest = new Gesture { clip = "skl1_s", startF = 10f, endF = 10f,
                        playSeconds = len, duration = 30f, fadeIn = 0.2f, fadeOut = 0.12f, fullBodyWhenStill = true };
                }
                gest.post = (CharVisual cv, float w) =>
                {
                    // This reads fixedAge on each call, so u tracks the live charge progress. The
                    // divisor is kept at least 0.1.
                    float u = Mathf.Clamp01(fixedAge / Mathf.Max(0.1f, Tuning.ShinraL3Time.Value));
                    // In catastrophic mode the pose is also scaled by the gesture weight w;
                    // otherwise only cataK applies.
                    if (cataK > 0.001f) CataArms(cv, cataK * (cata ? w : 1f), u, 0f);
                };
                if (!cata) gest.keepFadeIn = true;
                v.PlayGesture(gest, cata ? 0.08f : 0.2f);
            }
            Plugin.Log.LogInfo("PAIN_SHINRA charge start cooldownStopwatch=" + (activatorSkillSlot ? activatorSkillSlot.rechargeStopwatch.ToString("0.00") + " stock=" + activatorSkillSlot.stock : "-"));
            // The playing ID is kept so that OnExit can stop the loop.
            chargeSound = Snd.Sfx("ChargeLoop", gameObject);
        }
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // cataOn waits until 0.05s have passed. cataK then moves 4 per second, taking 0.25s
            // from 0 to 1.
            cataOn = Catastrophe.Available(characterBody) && fixedAge > 0.05f;
            cataK = Mathf.MoveTowards(cataK, cataOn ? 1f : 0f, Time.fixedDeltaTime * 4f); // ~0.25s
            int lv = Level;
            if (lv != shownLevel)
            {
                shownLevel = lv;
                // Effects play only on reaching level 2 or 3, with a larger burst at 3. The burst
                // comes from the left hand, or from the body core when there is no hand bone.
                if (lv > 1)
                {
                    Snd.Sfx(lv == 3 ? "ChargeFull" : "ChargeStep", gameObject);
                    CharVisual v = CharVisual.Find(characterBody);
                    Transform hand = v ? v.Bone("l hand") : null;
                    Fx.Local(PainFx.Burst, hand ? hand.position : characterBody.corePosition, lv == 3 ? 0.9f : 0.55f, characterBody.corePosition);
                }
            }
            // Only the authority decides the release, and released ensures SetNextState is called
            // once.
            if (isAuthority && !released)
            {
                bool holding = inputBank && inputBank.skill2.down;
                // The charge is forced to release 1.6s after the level-3 threshold, even while the
                // button is still held.
                if (!holding || fixedAge >= Tuning.ShinraL3Time.Value + 1.6f)
                {
                    released = true;
                    Ray ray = GetAimRay();
                    ShinraRelease r = new ShinraRelease { level = Catastrophic ? 4 : lv, aimOrigin = ray.origin, aimDir = ray.direction };
                    // Catastrophe.Target fills groundPoint for the level-4 release.
                    if (r.level == 4) Catastrophe.Target(characterBody, ray, out r.groundPoint);
                    // A focus target is picked only on a level-1 release.
                    if (lv == 1)
                    {
                        CharacterBody t = ShinraRelease.FocusTarget(characterBody, ray);
                        r.target = t ? t.gameObject : null;
                    }
                    outer.SetNextState(r);
                }
            }
        }
        public override void OnExit()
        {
            if (chargeSound != 0) AkSoundEngine.StopPlayingID(chargeSound, 120);
            CharVisual v = CharVisual.Find(characterBody);
            // The gesture is left running when the next state is ShinraRelease; otherwise it fades
            // out over 0.12s.
            if (v && gest != null && (!(outer.nextState is ShinraRelease))) v.EndGesture(gest, 0.12f);
            // combo: se o proximo estado não é o Shinra, libera o lock na hora
            if (!(outer.nextState is ShinraRelease)) ComboSlow.Set(characterBody, 0f, -1f);
            base.OnExit();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.PrioritySkill; }
    }
}
