/*
 * Implements a ranged push for the primary attack, along with its hit and travel visuals.
 * AirPush.End picks where the push line ends from the aim ray, and Front maps elapsed time to how
 * far along that line the wavefront has travelled. AirPush.Server spawns an AirPushRay on the
 * server. That ray sweeps a capsule slice along the line each physics tick, damaging and knocking
 * back each health component at most once. PushImpactFx and AirPushFx are effect components: Begin
 * builds their meshes and shared particle pools, and LateUpdate animates them from Age. AirPushFx
 * places its head with the same Front curve, so the visual front moves with the damage sweep.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using static PainMod.Tuning;

namespace PainMod
{
    public static class AirPush
    {
        /// <summary>
        /// Greatest length of the push line, measured from the palm.
        /// </summary>
        public static float Range = 24f;
        public static float Radius = 1.4f;
        /// <summary>
        /// Seconds the front takes to go from the palm to the line's end.
        /// </summary>
        public static float Travel = 0.22f;
        public static float MinLen = 4f;

        /// <summary>
        /// The aim ray starts away from the palm, so the origin-to-palm distance is added to the
        /// cast length to still reach Range beyond the palm. The result is then clamped to between
        /// MinLen and Range from the palm. A wall hit 2 m away still gives a 4 m line along the aim
        /// direction, and a distant hit is pulled back to 24 m along the palm-to-hit direction.
        /// </summary>
        public static Vector3 End(CharacterBody b, Ray aim, Vector3 palm)
        {
            float add = Vector3.Distance(aim.origin, palm);
            Vector3 tip = Combat.AimHit(aim, b, Range + add, out var hit, true) ? hit.point : aim.GetPoint(Range + add);
            Vector3 seg = tip - palm;
            if (seg.sqrMagnitude < MinLen * MinLen) tip = palm + aim.direction * MinLen;
            else if (seg.magnitude > Range) tip = palm + seg.normalized * Range;
            return tip;
        }

        /// <summary>
        /// Quadratic ease-out from 0.4 m to len over Travel seconds, with Travel floored at 0.05 to
        /// avoid dividing by zero. Example: Travel 0.22 and age 0.11 give t=0.5 and eased=0.75, so
        /// on a 20 m line the front is 0.4 + 0.75 × 19.6 = 15.1 m.
        /// </summary>
        public static float Front(float age, float len)
        {
            float t = Mathf.Clamp01(age / Mathf.Max(0.05f, Travel));
            float eased = 1f - (1f - t) * (1f - t);
            return Mathf.Lerp(0.4f, len, eased);
        }

        /// <summary>
        /// Runs only on the server. Health components passed in are copied into the ray's hit set,
        /// so the ray never damages them again.
        /// </summary>
        public static void Server(CharacterBody b, Vector3 palm, Vector3 end, bool crit, HashSet<HealthComponent> already, float coef)
        {
            if (!NetworkServer.active || !b) return;
            var ray = new GameObject("PainAirPushRay").AddComponent<AirPushRay>();
            ray.owner = b; ray.a = palm; ray.b = end; ray.crit = crit; ray.coef = coef;
            if (already != null) foreach (var h in already) ray.hit.Add(h);
        }
    }

    public sealed class AirPushRay : MonoBehaviour
    {
        public CharacterBody owner; public Vector3 a; public Vector3 b; public bool crit;
        public float coef;
        /// <summary>
        /// Every health component struck so far. It is handed to Capsule as its set of exclusions,
        /// and Add failing on it stops a second hit.
        /// </summary>
        public readonly HashSet<HealthComponent> hit = new HashSet<HealthComponent>();
        float t0 = -1f, lastFront;
        readonly List<HurtBox> found = new List<HurtBox>();
        int landed;

        void FixedUpdate()
        {
            // Destroys itself if the owner is gone or this is no longer the server.
            if (!owner || !NetworkServer.active) { Destroy(gameObject); return; }
            // The start time is taken on the first physics tick, so the sweep's clock begins when
            // it first runs.
            if (t0 < 0f) { t0 = Time.fixedTime; lastFront = 0f; }
            Vector3 seg = b - a;
            float len = seg.magnitude;
            if (len < 0.01f) { Destroy(gameObject); return; }
            Vector3 dir = seg / len;
            // One fixed step is added, so the first tick already covers the distance the front
            // reaches by the end of that step.
            float age = Time.fixedTime - t0 + Time.fixedDeltaTime;
            float front = AirPush.Front(age, len);
            found.Clear();
            // Tests only the slice between last tick's front and this tick's front, at least 0.05
            // m long, so successive ticks cover the line without gaps.
            Combat.Capsule(owner, a + dir * lastFront, a + dir * Mathf.Max(front, lastFront + 0.05f), AirPush.Radius, found, hit);
            lastFront = front;
            foreach (var hb in found)
            {
                // Add failing skips a component already struck, including a second hurtbox of the
                // same body in this tick.
                if (!hb || !hb.healthComponent || !hit.Add(hb.healthComponent)) continue;
                Combat.Source = "M1.airpush.ranged";
                CharacterBody v = hb.healthComponent.body;
                Vector3 at = Combat.Point(hb, a + dir * front);
                // Hit effects and knockback follow only when the damage call reports it landed,
                // and knockback only if the victim is still alive.
                if (Combat.Deal(owner, hb, at, coef, M1Proc.Value, crit, Vector3.zero))
                {
                    landed++;
                    Fx.Emit(Fx.Hit, v ? v.corePosition : at, 1.4f, at - dir);
                    if (v && hb.healthComponent.alive)
                        PainGravity.Repel(owner, v, (dir + Vector3.up * 0.25f).normalized * M1Launch.Value * Taijutsu.FinisherKnock, 0.8f, 0.8f,
                            DamageSource.Primary, "M1.push");
                    Combat.Trace?.Invoke("AIRPUSH hit victim=" + (v ? v.name : "?") + " dist=" + Vector3.Distance(a, at).ToString("0.0") + " lineLen=" + len.ToString("0.0"));
                }
            }
            // Keeps sweeping only while both the travel time plus 0.02 s has not passed and the
            // front is short of the end. Because Front reaches len at age Travel, the ray is
            // usually destroyed on that tick.
            if (age < AirPush.Travel + 0.02f && front < len - 0.01f) return;
            if (Verbose.Value || Combat.Trace != null) Plugin.Log.LogInfo("PAIN_AIRPUSH line=" + len.ToString("0.0") + " m landed=" + landed);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Impact burst placed at data.origin and aimed from origin toward data.start.
    /// </summary>
    public sealed class PushImpactFx : FxBase
    {
        public static GameObject Prefab;
        public static float Size = 1f;
        public static float LensMax = 1.15f, RingMax = 3.4f, RingThin = 0.16f, HazeA = 0.10f;
        public static float T = 0.22f;
        public static bool ShowStreaks = false, ShowRing = false;
        static ParticleSystem streaks; static Material streakMat, hazeMat;
        GameObject lens, ring, haze; Material hazeInst;
        /// <summary>
        /// Each instance owns a copy of the haze material, because it sets its own fading tint, and
        /// that copy is destroyed with the instance.
        /// </summary>
        void OnDestroy() { if (hazeInst) Destroy(hazeInst); }
        Vector3 dir;

        public static void Prepare()
        {
            Prefab = Fx.MakeEffect("PainPushImpact", g => g.AddComponent<PushImpactFx>());
        }

        protected override void Begin()
        {
            // Lifetime outlasts the T-second animation by 0.35 s.
            life = T + 0.35f;
            Vector3 d = data.start - data.origin;
            // Falls back to world forward when start and origin coincide.
            dir = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.forward;
            transform.position = data.origin;
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            Material edge = PainFx.Distort;
            lens = PainFx.MeshObj(transform, PainFx.Sphere, edge ? edge : PainFx.EdgeMat, "lens");
            ring = PainFx.MeshObj(transform, PainFx.Sphere, edge ? edge : PainFx.EdgeMat, "ring");
            if (!hazeMat) hazeMat = Fx.Additive(Fx.Soft);
            haze = Fx.Quad(transform, null, "haze");
            hazeInst = new Material(hazeMat); haze.GetComponent<Renderer>().sharedMaterial = hazeInst;
            // The streak pool and its material are static: built by the first instance's Begin and
            // shared by every later one.
            if (!streaks)
            {
                streakMat = Fx.Additive(Fx.Soft);
                streakMat.SetColor("_TintColor", new Color(0.85f, 0.87f, 0.95f, 0.30f));
                streaks = Fx.Pool("PainPushImpactStreaks", streakMat, 300, 0f, 2.2f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f),
                    Fx.Grad(0f, new Color(1f, 1f, 1f, 0f), 0.1f, new Color(1f, 1f, 1f, 0.75f), 1f, new Color(1f, 1f, 1f, 0f)));
                ParticleSystemRenderer r = streaks.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Stretch; r.velocityScale = 0.08f; r.lengthScale = 2.6f;
            }
            // Scale is floored at 0.4, so tiny or zero scales still draw something visible.
            float s = Mathf.Max(0.4f, data.scale);
            Quaternion q = Quaternion.LookRotation(dir, Vector3.up);
            // Both streak loops depend on ShowStreaks, which defaults to false. The first spreads
            // 10 streaks around the axis, each angle jittered by up to half a slot. The second
            // fires 8 streaks along the axis from a small disc.
            if (ShowStreaks)
            {
                for (int i = 0; i < 10; i++)
                {
                    float a = (i + Random.value * 0.5f) / 10f * Mathf.PI * 2f;
                    Vector3 side = q * new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    Fx.One(streaks, data.origin + side * 0.35f * s,
                        (side * Random.Range(8f, 13f) + dir * Random.Range(6f, 11f)) * s,
                        0.12f * s * Random.Range(0.8f, 1.2f), Random.Range(0.12f, 0.20f));
                }
            }
            if (ShowStreaks)
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector2 r2 = Random.insideUnitCircle * 0.5f * s;
                    Fx.One(streaks, data.origin + q * new Vector3(r2.x, r2.y, 0f), dir * Random.Range(18f, 28f) * s, 0.2f * s, Random.Range(0.15f, 0.24f));
                }
            }
        }

        void LateUpdate()
        {
            float s = Mathf.Max(0.4f, data.scale);
            float t = Mathf.Clamp01(Age / T);
            float e = 1f - (1f - t) * (1f - t);
            // fade stays at 1 until t reaches 0.85 and drops to 0.25 at t=1, where the clamp on t
            // holds it.
            float fade = Mathf.Clamp01((1.05f - t) * 5f);
            if (lens)
            {
                float sz = Mathf.Lerp(0.5f, LensMax, e) * s * fade;
                lens.transform.position = data.origin + dir * (0.35f * e * s);
                lens.transform.localScale = Vector3.one * sz;
                lens.SetActive(sz > 0.02f);
            }
            if (ring)
            {
                // The ring runs on a timeline 1.2 times longer than the lens, and its fade falls
                // four times as fast per unit, so rf is 0.2 at the end.
                float rt = Mathf.Clamp01(Age / (T * 1.2f));
                float re = 1f - (1f - rt) * (1f - rt);
                float rf = Mathf.Clamp01((1.05f - rt) * 4f);
                float sz = Mathf.Lerp(0.6f, RingMax, re) * s;
                ring.transform.position = data.origin + dir * (0.6f * re * s);
                ring.transform.localScale = new Vector3(sz, sz, RingThin * s * rf);
                // The ring is shown only when ShowRing is set, and ShowRing defaults to false.
                ring.SetActive(ShowRing && rf > 0.02f);
            }
            if (haze)
            {
                Camera cm = Fx.Cam();
                // Turns the haze quad to the camera's rotation so it always faces the view.
                if (cm) haze.transform.rotation = cm.transform.rotation;
                haze.transform.position = data.origin;
                haze.transform.localScale = Vector3.one * Mathf.Lerp(0.8f, 2.2f, e) * s;
                hazeInst.SetColor("_TintColor", new Color(0.9f, 0.92f, 1f, HazeA * fade));
                haze.SetActive(fade > 0.01f);
            }
        }
    }

    /// <summary>
    /// Travelling distortion head that moves from data.origin toward data.start on the same timing
    /// as AirPushRay.
    /// </summary>
    public sealed class AirPushFx : FxBase
    {
        public static GameObject Prefab;
        public static float LensSize = 2.6f, Lens2Size = 3.6f, HazeSize = 2.0f, HazeAlpha = 0.10f, StreakSize = 0.22f;
        public static float ArriveFlash = 2.2f, ArriveBurst = 1.1f, LensStart = 0.3f;
        static ParticleSystem streaks; static Material streakMat, hazeMat;
        GameObject lens, lens2, haze; Material hazeInst;
        void OnDestroy() { if (hazeInst) Destroy(hazeInst); }
        Vector3 dir; float len; float nextStreak; float lastF;
        bool ended;

        public static void Prepare()
        {
            Prefab = Fx.MakeEffect("PainAirPush", g => g.AddComponent<AirPushFx>());
        }

        protected override void Begin()
        {
            Vector3 v = data.start - data.origin;
            // Line length is floored at 0.5 m.
            len = Mathf.Max(0.5f, v.magnitude);
            dir = v / len;
            life = AirPush.Travel + 0.5f;
            transform.position = data.origin;
            transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            Material edge = PainFx.Distort;
            lens = PainFx.MeshObj(transform, PainFx.Sphere, edge ? edge : PainFx.EdgeMat, "lens");
            lens2 = PainFx.MeshObj(transform, PainFx.Sphere, edge ? edge : PainFx.EdgeMat, "lens2");
            if (!hazeMat) hazeMat = Fx.Additive(Fx.Soft);
            haze = Fx.Quad(transform, null, "haze");
            hazeInst = new Material(hazeMat); haze.GetComponent<Renderer>().sharedMaterial = hazeInst;
            if (!streaks)
            {
                streakMat = Fx.Additive(Fx.Soft);
                streakMat.SetColor("_TintColor", new Color(0.85f, 0.87f, 0.95f, 0.32f));
                streaks = Fx.Pool("PainAirPushStreaks", streakMat, 400, 0f, 1.5f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f),
                    Fx.Grad(0f, new Color(1f, 1f, 1f, 0f), 0.1f, new Color(1f, 1f, 1f, 0.75f), 1f, new Color(1f, 1f, 1f, 0f)));
                ParticleSystemRenderer rr = streaks.GetComponent<ParticleSystemRenderer>();
                rr.renderMode = ParticleSystemRenderMode.Stretch; rr.velocityScale = 0.09f; rr.lengthScale = 3f;
            }
            // Launch burst and a short screen shake at the origin.
            Fx.Local(PainFx.Burst, data.origin, 0.6f, data.origin + dir, 2f);
            RoR2.ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 0.5f, frequency = 22f }, 0.16f, 25f, true);
        }

        void LateUpdate()
        {
            float front = AirPush.Front(Age, len);
            float t = Mathf.Clamp01(Age / AirPush.Travel);
            Vector3 head = data.origin + dir * front;
            bool going = Age < AirPush.Travel;
            Quaternion rot = Quaternion.LookRotation(dir, Vector3.up);
            // Full strength while travelling, then a linear fade to zero over 0.1 s after arrival.
            float fade = going ? 1f : Mathf.Clamp01(1f - (Age - AirPush.Travel) / 0.1f);
            if (lens)
            {
                // Lens grows from LensStart to LensSize over the travel and is stretched 1.6 times
                // along the direction.
                float big = Mathf.Lerp(LensStart, LensSize, t) * fade;
                lens.transform.SetPositionAndRotation(head, rot);
                lens.transform.localScale = new Vector3(big, big, big * 1.6f);
                lens.SetActive(big > 0.02f);
            }
            if (lens2)
            {
                // The second lens trails 0.03 s behind the head. It only appears once t passes 0.2
                // and reaches full weight at t=0.5.
                float f2 = AirPush.Front(Mathf.Max(0f, Age - 0.03f), len);
                Vector3 h2 = data.origin + dir * f2;
                float big = Mathf.Lerp(LensStart, Lens2Size, t) * fade * Mathf.Clamp01((t - 0.2f) / 0.3f);
                lens2.transform.SetPositionAndRotation(h2, rot);
                lens2.transform.localScale = new Vector3(big, big, big * 0.7f);
                lens2.SetActive(big > 0.02f);
            }
            if (haze)
            {
                Camera cm = Fx.Cam();
                if (cm) haze.transform.rotation = cm.transform.rotation;
                haze.transform.position = head + dir * 0.4f;
                haze.transform.localScale = Vector3.one * Mathf.Lerp(1f, HazeSize, t);
                hazeInst.SetColor("_TintColor", new Color(0.9f, 0.92f, 1f, HazeAlpha * fade));
                haze.SetActive(fade > 0.01f);
            }
            // Emits 4 streaks at most every 0.01 s, each placed randomly between the previous
            // front and the current one. This fills in the stretch covered since the last
            // emission.
            if (going && streaks && Time.time >= nextStreak)
            {
                nextStreak = Time.time + 0.01f;
                const int per = 4;
                for (int i = 0; i < per; i++)
                {
                    Vector2 r = Random.insideUnitCircle * Mathf.Lerp(0.25f, 0.9f, t);
                    Vector3 p = data.origin + dir * Mathf.Lerp(lastF, front, Random.value) + rot * new Vector3(r.x, r.y, 0f);
                    Fx.One(streaks, p, dir * Random.Range(14f, 26f), StreakSize * Random.Range(0.7f, 1.2f), Random.Range(0.12f, 0.22f));
                }
                lastF = front;
            }
            // Fires once, on the first frame after Travel: arrival burst, flash, shake, and 14
            // streaks.
            if (!going && !ended)
            {
                ended = true;
                Fx.Local(PainFx.Burst, head, ArriveBurst, head + dir, 2f);
                Fx.Local(Fx.CastFlash, head, ArriveFlash, head, 0f, new Color(0.86f, 0.9f, 1f, 0.55f));
                ShakeEmitter.CreateSimpleShakeEmitter(head, new Wave { amplitude = 0.7f, frequency = 26f }, 0.14f, 30f, true);
                if (streaks)
                {
                    for (int i = 0; i < 14; i++)
                    {
                        // Adding 0.6 times the direction to a random unit vector biases the spray
                        // forward.
                        Vector3 o = (Random.onUnitSphere + dir * 0.6f).normalized;
                        Fx.One(streaks, head, o * Random.Range(10f, 20f), StreakSize * Random.Range(0.8f, 1.3f), Random.Range(0.12f, 0.20f));
                    }
                }
            }
        }
    }
}
