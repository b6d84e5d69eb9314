/*
 * Drives one summoned actor of a chosen kind: Start instantiates its rig and props, LateUpdate
 * samples a per-kind clip timeline onto that rig and layers procedural posing on top, and
 * FixedUpdate, on the server only, runs the kind's gameplay tick (missiles and beam, projectile
 * absorption and taunts, run-grab-execute, tongue hold and chomp, dog chase, leap, bite and
 * split). Lifetime expiry, owner death or an exception in the tick calls Withdraw, which latches
 * withdrawing and sets withdrawAt; both loops read that time to shrink or sink the visuals, and
 * the server destroys the object once it passes. Every instance registers in PathActors.Live,
 * which the static helpers and the dog separation and targeting scan. FixedUpdate also records the
 * last two physics-step poses of Human and Dog actors, and DogView interpolates them so the
 * rendered body moves smoothly between steps.
 */
using BepInEx.Logging;
using RoR2;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace PainMod
{
    public sealed class PathActor : MonoBehaviour
    {
        /// <summary>
        /// Stored as a byte and read through Kind; Family turns it into a rig family name, with Dog
        /// as the fallback for any value outside the five named kinds.
        /// </summary>
        public byte kindId;
        public CharacterBody owner;
        public CharacterBody target;
        /// <summary>
        /// Only meaningful for Naraka: a revival king skips NarakaTick, lashes its tongue at the
        /// owner once, opens its jaw on its own schedule and, when withdrawn, vanishes within the
        /// 0.25 s withdrawal instead of sinking for NarakaClose seconds.
        /// </summary>
        public bool revival;
        /// <summary>
        /// Set to Time.time in Start; Age and every age-based schedule in both update loops are
        /// measured from it.
        /// </summary>
        public float born;
        /// <summary>
        /// Seconds of life. Start fills in a per-kind default only when the spawner left it at zero
        /// or below, and FixedUpdate extends Human's limit by runAccum.
        /// </summary>
        public float duration;
        /// <summary>
        /// One-way latch set by Withdraw; once true, ticks stop and FixedUpdate only waits for
        /// withdrawAt before destroying the object.
        /// </summary>
        bool withdrawing;
        /// <summary>
        /// One timeline step: a clip name, a frame range f0..f1 at 30 frames per second, and how
        /// many seconds the step lasts; f0 equal to f1 holds one frame for that time.
        /// </summary>
        private struct Seg
        {
            public string clip;
            public float f0, f1;
            public float secs;
            public Seg(string c, float a, float b, float s) { clip = c; f0 = a; f1 = b; secs = s; }
        }

        /// <summary>
        /// First child whose name ends " r hand", found in Start; stays null if the rig has none or
        /// rig creation failed.
        /// </summary>
        public Transform Hand;

        // Human's run clip is driven by how fast its body is actually seen to move.
        float runAccumView;
        /// <summary>
        /// Horizontal speed of the rendered Human position in m/s, smoothed exponentially in
        /// LateUpdate from frame-to-frame motion of viewLast.
        /// </summary>
        float viewSpeed;
        Vector3 viewLast;
        bool viewLastKnown;

        Transform rig;
        Transform enma;
        Transform tongue;
        Animation anim;
        Animation enmaAnim;
        Animation tongueAnim;
        /// <summary>
        /// Root bone whose local x and z are zeroed after every sample so the clip's root motion
        /// cannot slide the rig away from the actor's transform; y is kept.
        /// </summary>
        Transform trall;
        string playing;
        float segStart;
        /// <summary>
        /// Built once in Start from Kind; LateUpdate walks it by age to pick the current segment,
        /// and the last segment effectively lasts forever.
        /// </summary>
        Seg[] timeline;

        /// <summary>
        /// Lower-jaw bone of the king, found by name suffix in Start; its parent becomes headRef.
        /// </summary>
        Transform jaw;
        Transform lipUp;
        /// <summary>
        /// Captured the first frame the jaw is posed and restored each frame before the open
        /// rotation is applied, so the opening angle never accumulates across frames.
        /// </summary>
        Quaternion jawRest;
        bool jawKnown;

        // The revival lash fires once.
        bool tongueLashed;
        /// <summary>
        /// Found lazily by FindLips; its bone array drives ChainFind, the clip chain and the trace
        /// log.
        /// </summary>
        SkinnedMeshRenderer tongueSmr;

        Transform lipC00, lipC10;
        /// <summary>
        /// The tongue mesh's root bone, or failing that the first bone ending " hand01".
        /// </summary>
        Transform tongueBase;
        bool lipsKnown;

        // Recomputed from the real lip bones after the clip has been sampled.
        bool mouthNowKnown;
        /// <summary>
        /// Midpoint of the two lip bones, pulled back along the king's facing by MouthInset times
        /// EnmaScale, read after the clip and anchor have moved everything this frame.
        /// </summary>
        Vector3 mouthNow;

        /// <summary>
        /// Tongue position and rotation in headRef's space, captured right after sampling and
        /// reapplied after the stand, hold and yaw have moved the king, so the tongue keeps its
        /// sampled place on the head.
        /// </summary>
        Vector3 tRelP;
        Quaternion tRelQ;
        bool tRelKnown;

        bool chainKnown;
        /// <summary>
        /// Blend from 0 to 1 of how far the tongue is shifted so its chain passes through the
        /// mouth; kept in a field together with anchorTipFwd so the trace log can print them.
        /// </summary>
        float anchorW;
        float anchorTipFwd;

        Transform tBase2;
        /// <summary>
        /// The tongue body's original local scale, captured once; TongueClip scales from it each
        /// frame so the visibility factor does not compound.
        /// </summary>
        Vector3 tipScale0;
        bool tipScaleKnown;
        /// <summary>
        /// Index of the clip-chain segment nearest the mouth, and the tip visibility factor from
        /// the last TongueClip call.
        /// </summary>
        int clipK;
        float clipVis;

        /// <summary>
        /// Keeps HookTrace from subscribing TracePreCull to Camera.onPreCull more than once per
        /// process.
        /// </summary>
        static bool traceHooked;

        Transform enmaRoot;
        Transform tongueRoot;
        Vector3 enmaRoot0, tongueRoot0;
        bool enmaRootKnown;
        /// <summary>
        /// Every renderer under the king and tongue, cached on the first EnmaClear call and toggled
        /// together when the camera gets too close.
        /// </summary>
        Renderer[] enmaR;

        Vector3 clearOff;
        /// <summary>
        /// Next Time.time at which EnmaClear may write its PAIN_KINGCLEAR log line; it advances by
        /// 0.5 s per write.
        /// </summary>
        float nextClearLog;

        Transform headRef;
        /// <summary>
        /// Head bone position recorded on the first frame after age 1.2; EnmaHold subtracts later
        /// drift from it.
        /// </summary>
        Vector3 head0;
        bool headKnown;

        /// <summary>
        /// Public; when set, and no test sweep is active, EnmaFace turns the king toward its
        /// flattened position.
        /// </summary>
        public Transform FaceTarget;
        /// <summary>
        /// King yaw in degrees relative to the actor's flat forward, moved at most KingTurn degrees
        /// per second.
        /// </summary>
        float kingYaw;
        bool kingGroundKnown;
        /// <summary>
        /// Height of the ground under the chosen stand relative to the stand point, computed once
        /// by KingGround and added to the king's vertical placement.
        /// </summary>
        float kingGround;

        Transform[] guns;               // the two front launchers
        Transform[] backArms;           // the rest
        Transform asuRU, asuLU, asuRF, asuLF;
        Transform asuSpine;
        /// <summary>
        /// Gun roll angle in degrees; it grows by 900 per second for 0.4 s after a shot and by 120
        /// per second otherwise.
        /// </summary>
        float spin;
        /// <summary>
        /// Which launcher fired last, as set by Fired: 0 lower right, 1 lower left, 2 upper right,
        /// 3 upper left; AsuraPose kicks the matching arm or back arm.
        /// </summary>
        int lastSide;

        // Shared across instances so each prop mesh is imported once.
        static Mesh sGun, sHand;
        static Material sGunMat, sHandMat;

        /// <summary>
        /// Created once by PretaPose after age 0.4 as a child of the actor; its rim material is
        /// tinted each frame for the pulse flare.
        /// </summary>
        GameObject pretaField;
        Material pretaRim;
        Transform preRU, preLU, preRF, preLF;

        /// <summary>
        /// humanRan latches once the view speed exceeds 2.5 m/s; humanRunEnded latches when the run
        /// animation should stop for good; humanSlow counts seconds spent settled.
        /// </summary>
        bool humanRan;
        bool humanRunEnded;
        float humanSlow;
        /// <summary>
        /// Public; DogVisual treats Time.time below this as a bite in progress lasting BiteLen
        /// seconds and derives the wind-up and snap from the time left.
        /// </summary>
        public float biteUntil;
        Vector3 lastPos;
        /// <summary>
        /// Gait phase in radians, advanced each frame at a rate that grows with the rendered speed.
        /// </summary>
        float runPhase;
        Renderer[] dogRends;
        /// <summary>
        /// Last applied hidden state, so renderers are only toggled when it changes.
        /// </summary>
        bool dogHidden;
        Transform[] dogBones;
        /// <summary>
        /// Local rotations of every rig bone captured once; DogVisual restores them each frame
        /// before composing the procedural gait.
        /// </summary>
        Quaternion[] dogRest;
        bool dFixKnown;
        bool dViewKnown;
        /// <summary>
        /// Server-only history of the last two fixed-step poses (dPrev, dCur at time dCurT) and the
        /// interpolated view position DogView returns.
        /// </summary>
        Vector3 dPrev, dCur, dView;
        Quaternion dPrevR, dCurR;
        float dCurT;
        float viewSpd;
        /// <summary>
        /// The rig's local rotation before any procedural change, captured once and reused as the
        /// base for Human and Dog orientation.
        /// </summary>
        Quaternion rigRot0;
        bool rigRotKnown;

        /// <summary>
        /// Ages in seconds set by ServerStart: next missile time, the Asura final beam time and the
        /// next allowed dog bite.
        /// </summary>
        float nextShot, finalAt, biteReady;
        /// <summary>
        /// Age after which DogTick picks a new target even if the current one is still alive.
        /// </summary>
        float retargetAt;
        /// <summary>
        /// Running counts; bites paces dog splitting, missiles round-robins foes and launchers and
        /// throttles the log.
        /// </summary>
        int bites, missiles;
        bool finalDone;
        bool grabbed, judged;
        bool dogSpawned;
        bool lashed, chomped;
        /// <summary>
        /// Split generation of a dog: 0 for one with no parentDog, otherwise its parent's value
        /// plus one; splitting stops at 2.
        /// </summary>
        int splitDepth;
        /// <summary>
        /// Set by the spawning dog right after PathActors.Spawn returns, which is before this
        /// component's Start runs, so ServerStart can read it.
        /// </summary>
        public PathActor parentDog;
        int splits;
        /// <summary>
        /// Dog velocity in m/s; only x and z matter to the movement code.
        /// </summary>
        Vector3 dogVel;
        float leapUntil;
        /// <summary>
        /// Leap endpoints and end time; leapUntil becomes -1 on landing so the leap branch stops
        /// matching.
        /// </summary>
        Vector3 leapFrom, leapTo;
        /// <summary>
        /// Age of the next Naraka damage tick.
        /// </summary>
        float nextTick;

        static GameObject missilePrefab;        // RoR2 base MissileProjectile, fetched once
        /// <summary>
        /// Latch so the missile prefab load is attempted once, even if it fails and leaves the
        /// prefab null.
        /// </summary>
        static bool missileLoaded;

        /// <summary>
        /// The owner's pull currently taken over by the Asura; the pull stays paused until EndSaw.
        /// </summary>
        PainGravity sawing;
        float sawStart;
        /// <summary>
        /// Saw damage ticks dealt in the current interception, capped at six.
        /// </summary>
        int sawHits;
        Vector3 home;
        /// <summary>
        /// Projectiles destroyed by this bubble; also throttles the log to the first three and
        /// every tenth.
        /// </summary>
        int absorbed;
        /// <summary>
        /// The taunt target spawned by PretaTick; OnDisable destroys it on the server.
        /// </summary>
        CharacterBody guard;
        float nextTaunt;
        /// <summary>
        /// Number of AIs redirected by the last Taunt; the log line is written only when it
        /// changes.
        /// </summary>
        int taunted;
        /// <summary>
        /// Enables PretaTick's inside/outside log lines for each projectile.
        /// </summary>
        public static bool PretaTrace;
        float runAccum;              // seconds Human has spent running

        float dogYawRate;           // deg/s
        float dogYawVel;            // deg/s, damped-angle state
        float dogSpeed;             // metres per second along the facing
        /// <summary>
        /// Time.time before which a dog may not start another leap; set 2.5 s ahead at each leap.
        /// </summary>
        float leapReadyAt;
        /// <summary>
        /// Downward speed in m/s while a dog has no ground under it, reset to zero on landing.
        /// </summary>
        float fallV;

        public ActorKind Kind { get { return (ActorKind)kindId; } }

        /// <summary>
        /// Maps a kind to the family name Rigs.Instantiate receives; Dog and any unlisted value
        /// share the last return.
        /// </summary>
        public static string Family(ActorKind k)
        {
            switch (k)
            {
                case ActorKind.Naraka: return "Naraka";
                case ActorKind.Human: return "Human";
                case ActorKind.Preta: return "Preta";
                case ActorKind.Animal: return "Animal";
                case ActorKind.Asura: return "Asura";
            }
            return "Dog";
        }

        /// <summary>
        /// Registers in the shared live list early; Start repeats the guarded add, so the list
        /// holds one entry either way.
        /// </summary>
        void Awake()
        {
            if (!PathActors.Live.Contains(this)) PathActors.Live.Add(this);
        }

        /// <summary>
        /// Sets the birth time, fills default lifetime and timeline, builds the visuals inside a
        /// try block, plays the spawn poof and sound, then runs server setup only when this
        /// instance is the server.
        /// </summary>
        void Start()
        {
            born = Time.time;
            if (!PathActors.Live.Contains(this)) PathActors.Live.Add(this);
            // Lifetimes in seconds, unless the spawning code set one. Asura gets 0.6 s beyond its
            // setting, and Human's is extended further by its run.
            if (duration <= 0f) duration = Kind == ActorKind.Asura ? Tuning.AsuraDuration.Value + 0.6f
                : Kind == ActorKind.Animal ? 2.2f
                : Kind == ActorKind.Preta ? Tuning.PretaDuration.Value
                : Kind == ActorKind.Human ? 2.6f
                : Kind == ActorKind.Naraka ? Tuning.NarakaDuration.Value
                : Tuning.DogDuration.Value;
            // Per-kind clip schedule. Asura plays frames 0..15 over 0.55 s then loops its second
            // clip; Human plays 0.5 s, 0.9 s, a 0.9 s hold on frame 25, then loops; Naraka loops
            // from the start; Dog's clip is skipped because DogVisual poses it procedurally.
            // Example: Human at timeline age 1.0 is in its second segment, which spans 0.5 to 1.4
            // s.
            timeline = Kind == ActorKind.Asura ? new[] { new Seg("2ped_ent0", 0f, 15f, 0.55f), new Seg("2ped_nut0", 0f, 80f, 99f) }
                : Kind == ActorKind.Animal ? new[] { new Seg("cmb13", 0f, 48f, 1.7f), new Seg("cmb13", 48f, 48f, 9f) }
                : Kind == ActorKind.Preta ? new[] { new Seg("2pee_ent0", 0f, 20f, 0.5f), new Seg("2pee_nut0", 0f, 60f, 99f) }
                : Kind == ActorKind.Human ? new[] { new Seg("cma00", 0f, 12f, 0.5f), new Seg("2ped_cat00", 0f, 25f, 0.9f), new Seg("2ped_cat00", 25f, 25f, 0.9f), new Seg("2ped_nut0", 0f, 80f, 99f) }
                : Kind == ActorKind.Naraka ? new[] { new Seg("2ped_nut0", 0f, 80f, 99f) }
                : new[] { new Seg("cmb15", 0f, 53f, 1.8f) };
            // Any failure while building visuals is logged and swallowed; the actor still lives
            // and ticks, and LateUpdate returns early while anim is null.
            try
            {
                rig = Rigs.Instantiate(base.transform, Family(Kind)).transform;
                rig.gameObject.SetActive(true);
                anim = rig.GetComponent<Animation>();
                foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
                    if (t.name.EndsWith(" trall")) { trall = t; break; }
                foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
                    if (t.name.EndsWith(" r hand")) { Hand = t; break; }
                // Dogs render at 2.7 times the base size, everything else at 1, and scaleMul
                // multiplies both, so a pup with scaleMul 0.8 gets 2.16.
                float sc = (Kind == ActorKind.Dog ? 2.7f : 1f) * scaleMul;
                rig.localScale = Vector3.one * sc;
                // The king and its tongue are separate rigs sharing scale and a spot 6.5 m behind
                // the actor; they start inactive and EnmaVisual switches them on after age 0.2.
                if (Kind == ActorKind.Naraka)
                {
                    enma = Rigs.Instantiate(base.transform, "Enma").transform;
                    enma.gameObject.SetActive(true);
                    enmaAnim = enma.GetComponent<Animation>();
                    enma.localScale = Vector3.one * EnmaScale;
                    tongue = Rigs.Instantiate(base.transform, "EnmaTongue").transform;
                    tongue.gameObject.SetActive(true);
                    tongueAnim = tongue.GetComponent<Animation>();
                    tongue.localScale = Vector3.one * EnmaScale;
                    enma.localPosition = tongue.localPosition = new Vector3(0f, 0f, -6.5f);
                    foreach (Transform t in enma.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.name.EndsWith(" kuti_down")) jaw = t;
                        if (t.name.EndsWith(" kuti_up")) lipUp = t;
                    }
                    enma.gameObject.SetActive(false);
                    tongue.gameObject.SetActive(false);
                }
                if (Kind == ActorKind.Asura) BuildAsuraWeapons();
                // Reading Renderer.material gives each renderer its own material instance, so the
                // tint touches only this dog.
                if (Kind == ActorKind.Dog)
                    foreach (Renderer r in rig.GetComponentsInChildren<Renderer>(true))
                        r.material.color = new Color(0.62f, 0.54f, 0.5f);
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                    r.shadowCastingMode = ShadowCastingMode.On;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("PAIN_PATHS visual " + Kind + " " + e);
            }
            Fx.Local(PathActors.PoofFx, base.transform.position + Vector3.up * (Kind == ActorKind.Dog ? 2f : 1f),
                Kind == ActorKind.Dog ? 3.2f : 1.3f, base.transform.position, 0f, null);
            Util.PlaySound(Kind == ActorKind.Dog ? "Play_Pain_S_Impact" : "Play_Pain_S_Summon", base.gameObject);
            // Gameplay timers exist only on the server; clients just run the visual code in
            // LateUpdate.
            if (NetworkServer.active) ServerStart();
        }

        /// <summary>
        /// Unregisters so the static scans stop seeing this actor.
        /// </summary>
        void OnDestroy()
        {
            PathActors.Live.Remove(this);
        }

        /// <summary>
        /// Returns an empty array rather than null when the rig was never built.
        /// </summary>
        public Renderer[] BodyRenderers()
        {
            return rig ? rig.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        }

        /// <summary>
        /// Per-frame king posing, in an order that matters: place by rise and sink, sample the
        /// clip, capture the tongue against the head, clear the root, cancel head drift, apply yaw
        /// and tilt, open the jaw, reattach and anchor the tongue, read the final mouth, then
        /// redraw ribbons.
        /// </summary>
        void EnmaVisual(float age)
        {
            float wk = WithdrawK;
            // A revival king disappears as soon as withdrawal starts; a normal king stays visible
            // until WithdrawK reaches 1 so its sink can be seen.
            bool on = (!withdrawing || (!revival && wk < 1f)) && age > 0.2f;
            enma.gameObject.SetActive(on);
            tongue.gameObject.SetActive(on);
            if (!on) return;
            float k = Mathf.SmoothStep(0f, 1f, wk);          // smooth into and out of the pose
            // r rises from 0 to 1 over one second after age 0.2 and k over the withdrawal.
            // Example: age 0.7, not withdrawing, gives r = SmoothStep(0.5) = 0.5 and height -4.5
            // plus the ground offset; full withdrawal lowers it a further 9.5 m.
            float r = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.2f) / 1f));
            float kg = KingGround();
            Vector3 at = new Vector3(kingBaseL.x, Mathf.Lerp(-9f, 0f, r) - 9.5f * k + kg, kingBaseL.z);
            enma.localPosition = tongue.localPosition = at;
            enma.localRotation = tongue.localRotation = Quaternion.identity;
            // dust at the base while the king sinks away
            if (withdrawing && Random.value < 0.7f)
            {
                Vector3 bx = base.transform.TransformPoint(new Vector3(kingBaseL.x + Random.Range(-4f, 4f), 0f, kingBaseL.z + Random.Range(-2.5f, 2.5f)));
                PainFx.GroundDust(Combat.Ground(bx + Vector3.up * 3f, 10f), Random.onUnitSphere, 2.6f, 1, 2.5f);
            }
            // Clip frame at 30 frames per second from age 0.2, clamped at 116, so the pose holds
            // from about age 4.07.
            float t = Mathf.Clamp((age - 0.2f) * 30f, 0f, 116f);
            Sample(enmaAnim, "hola1", t, false);
            Sample(tongueAnim, "hola1", t, false);
            // Must run right after sampling, before the stand and yaw move the king, so the
            // captured offset is the clip's own.
            if (TongueRig) TongueCapture();
            EnmaClear(age);
            EnmaHold(age);
            EnmaFace(age);        // after the stand, so it turns the whole thing whole
            if (jaw)
            {
                // Open amount from 0 to 1. Revival: opens over 0.6 to 0.9 s, shuts over 2.0 to
                // 2.15, opens over 3.2 to 3.35, shuts over 3.7 to 4.0. Normal: opens over 1.0 to
                // 1.3 and snaps shut at 4.6, the same age NarakaTick chomps. A withdrawing normal
                // king keeps it shut.
                if (!jawKnown) { jawRest = jaw.localRotation; jawKnown = true; }
                float jawOpen = withdrawing && !revival ? 0f
                    : revival ? (age < 2f ? Mathf.Clamp01((age - 0.6f) / 0.3f)
                        : age < 3.2f ? Mathf.Clamp01(1f - (age - 2f) / 0.15f)
                        : age < 3.7f ? Mathf.Clamp01((age - 3.2f) / 0.15f)
                        : Mathf.Clamp01(1f - (age - 3.7f) / 0.3f))
                    : Mathf.Clamp01((age - 1f) / 0.3f) * (age > 4.6f ? 0f : 1f);
                jaw.localRotation = jawRest;
                // Full open is 26 degrees about the king's world right axis, applied after
                // restoring the rest rotation.
                jaw.rotation = Quaternion.AngleAxis(-26f * jawOpen, enma.right) * jaw.rotation;
            }
            if (TongueRig) TongueFollowHead();
            if (TongueRig) TongueAnchor();
            // Must come after the jaw and anchor so MouthNow and the ribbons use where the lips
            // really ended up this frame.
            MouthAfterPose();
            // One lash per revival king at age 1, aimed at the owner; it is spawned with transmit
            // off, so each instance that runs this frame code shows its own.
            if (revival && !tongueLashed && age >= 1f && owner)
            {
                tongueLashed = true;
                EffectManager.SpawnEffect(PathActors.TongueFx, new EffectData {
                    origin = Mouth, start = owner.corePosition, genericFloat = 1.05f, rootObject = owner.gameObject,
                    genericUInt = NetId,
                }, false);
            }
            DrawRibbons();
        }

        /// <summary>
        /// Zero when the object has no NetworkIdentity; the tongue effects carry it so they can
        /// find this actor.
        /// </summary>
        public uint NetId { get { NetworkIdentity n = GetComponent<NetworkIdentity>(); return n ? n.netId.Value : 0; } }
        /// <summary>
        /// Falls back to the estimated Mouth while RibbonsAtLips is off, or until MouthAfterPose has
        /// found both lip bones.
        /// </summary>
        public Vector3 MouthNow { get { return RibbonsAtLips && mouthNowKnown ? mouthNow : Mouth; } }
        /// <summary>
        /// Midpoint of the two lip bones without inset, or the estimated Mouth when either is
        /// missing.
        /// </summary>
        public Vector3 LipMid { get { return lipC00 && lipC10 ? (lipC00.position + lipC10.position) * 0.5f : Mouth; } }
        /// <summary>
        /// Vector3.zero when no tongue base was found.
        /// </summary>
        public Vector3 TongueBasePos { get { return tongueBase ? tongueBase.position : Vector3.zero; } }

        /// <summary>
        /// One-shot: the latch is set before searching, so a failed search is not retried. It also
        /// sets headRef from the jaw's parent and logs the tongue mesh's bones with their parents.
        /// </summary>
        void FindLips()
        {
            if (lipsKnown || !enma || !tongue) return;
            lipsKnown = true;
            foreach (Transform t in enma.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.EndsWith(" lip_c00")) lipC00 = t; else if (t.name.EndsWith(" lip_c10")) lipC10 = t;
            }
            tongueSmr = tongue.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (tongueSmr) tongueBase = tongueSmr.rootBone;
            if (!tongueBase) foreach (Transform t in tongue.GetComponentsInChildren<Transform>(true))
                    if (t.name.EndsWith(" hand01")) { tongueBase = t; break; }
            if (!headRef) headRef = jaw ? jaw.parent : null;
            string smrBones = "";
            if (tongueSmr && tongueSmr.bones != null)
                foreach (Transform b in tongueSmr.bones)
                    if (b) smrBones += b.name + "<" + (b.parent ? b.parent.name : "-") + ", ";
            Plugin.Log.LogInfo("PAIN_TONGUE9 bones lips=" + (lipC00 && lipC10) + " tongueBase=" + (tongueBase ? tongueBase.name : "none")
                + " head=" + (headRef ? headRef.name : "none") + " smrBones=" + smrBones);
        }

        /// <summary>
        /// Captures the tongue's offset in the head bone's space; with no head bone it clears
        /// tRelKnown so TongueFollowHead does nothing this frame.
        /// </summary>
        void TongueCapture()
        {
            // where the tongue sits against the head bone
            FindLips();
            if (!headRef) { tRelKnown = false; return; }
            tRelP = headRef.InverseTransformPoint(tongue.position);
            tRelQ = Quaternion.Inverse(headRef.rotation) * tongue.rotation;
            tRelKnown = true;
        }

        /// <summary>
        /// Rebuilds the tongue pose from the current head pose and the offset captured right after
        /// sampling.
        /// </summary>
        void TongueFollowHead()
        {
            if (!tRelKnown || !headRef) return;
            tongue.rotation = headRef.rotation * tRelQ;
            tongue.position = headRef.TransformPoint(tRelP);
        }

        /// <summary>
        /// Closest point to p on any segment A[i] to B[i], skipping pairs with a missing end; B
        /// needs at least A's count. Example: a=(0,0,0), b=(2,0,0), p=(1,1,0) gives t=0.5, point
        /// (1,0,0) at squared distance 1. Returns false and leaves best at p when no pair is valid.
        /// </summary>
        public static bool ChainPoint(List<Transform> A, List<Transform> B, Vector3 p, out Vector3 best)
        {
            best = p; float bd = float.MaxValue; bool any = false;
            for (int i = 0; i < A.Count; i++)
            {
                if (!A[i] || !B[i]) continue;
                Vector3 a = A[i].position; Vector3 ab = B[i].position - a;
                float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                Vector3 q = a + ab * t;
                float d = (q - p).sqrMagnitude;
                if (d < bd) { bd = d; best = q; any = true; }
            }
            return any;
        }

        /// <summary>
        /// One-shot: pairs every tongue bone with its parent when both names end in " hand" plus
        /// digits, giving parallel chainA (parent) and chainB (child) lists.
        /// </summary>
        void ChainFind()
        {
            if (chainKnown || !tongueSmr) return;
            chainKnown = true;
            foreach (Transform x in tongueSmr.bones)
                if (x && x.parent && HandBone.IsMatch(x.name) && HandBone.IsMatch(x.parent.name)) { chainA.Add(x.parent); chainB.Add(x); }
            Plugin.Log.LogInfo("PAIN_TONGUE9 chain segments=" + chainA.Count);
        }

        /// <summary>
        /// Moves the tongue so its bone chain passes through the mouth point, either by the clip
        /// method or by blending in as the tip pushes forward.
        /// </summary>
        void TongueAnchor()
        {
            FindLips();
            if (!lipC00 || !lipC10 || !tongueSmr) return;
            ChainFind();
            Vector3 fwd = enma ? enma.forward : base.transform.forward;
            // Mouth point: the midpoint of the two lip bones, pulled back by MouthInset scaled
            // with EnmaScale.
            Vector3 mouth = (lipC00.position + lipC10.position) * 0.5f - fwd * MouthInset * EnmaScale;
            // With no chain, anchorW reads 0 and the tongue is left where the head put it.
            if (chainB.Count == 0 || !ChainPoint(chainA, chainB, mouth, out Vector3 q)) { anchorW = 0; return; }
            // The last chainB entry is taken as the tip; tipFwd is how far it sits ahead of the
            // mouth along the king's facing, negative when behind.
            float tipFwd = Vector3.Dot(chainB[chainB.Count - 1].position - mouth, fwd);
            anchorTipFwd = tipFwd;
            if (ClipTongue)
            {
                TongueClip(mouth, q, tipFwd);
                return;
            }
            // Blend rises from AnchorIn to AnchorOut times EnmaScale, 0.345 to 2.07 m at scale
            // 2.3. Example: tipFwd 1.2 gives InverseLerp about 0.50 and a blend of about 0.49, so
            // the tongue moves half way onto the mouth.
            anchorW = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(AnchorIn * EnmaScale, AnchorOut * EnmaScale, tipFwd));
            tongue.position += (mouth - q) * anchorW;
        }

        /// <summary>
        /// Pins the tongue fully at the mouth, collapses every chain bone up to the one nearest the
        /// mouth onto that point, and scales the tongue body down as the tip withdraws.
        /// </summary>
        private void TongueClip(Vector3 mouth, Vector3 q, float tipFwd)
        {
            // the visibility is a scale of the tip and nothing else
            anchorW = 1f;
            tongue.position += mouth - q;
            // Built once: the first chain parent followed by every chain child, in bone-array
            // order, plus the bone ending "2enmhand" if any.
            if (chainO.Count == 0)
            {
                chainO.Add(chainA[0]);
                foreach (Transform x in chainB) chainO.Add(x);
                if (tongueSmr) foreach (Transform x in tongueSmr.bones)
                    if (x && x.name.EndsWith("2enmhand")) tBase2 = x;
            }
            int k = 0; float best = float.MaxValue;
            for (int i = 0; i + 1 < chainO.Count; i++)
            {
                if (!chainO[i] || !chainO[i + 1]) continue;
                Vector3 a = chainO[i].position, ab = chainO[i + 1].position - a;
                float t = Mathf.Clamp01(Vector3.Dot(mouth - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
                float d = (a + ab * t - mouth).sqrMagnitude;
                if (d < best) { best = d; k = i; }
            }
            // Positions are saved before any bone moves, because moving a parent drags its
            // children; bones past k are then put back where they were.
            chainW.Clear();
            foreach (Transform x in chainO) chainW.Add(x ? x.position : Vector3.zero);
            Transform baseTr = tongueBase;
            if (baseTr && baseTr != chainO[0] && chainO[0].IsChildOf(baseTr)) baseTr.position = mouth;
            if (tBase2) tBase2.position = mouth;
            // Bones up to and including segment k are collapsed onto the mouth, the rest restored,
            // which hides the part of the tongue behind the lips.
            for (int i = 0; i < chainO.Count; i++)
                if (chainO[i]) chainO[i].position = i <= k ? mouth : chainW[i];
            // Visibility from TipHideIn to TipHideOut times EnmaScale, -0.23 to 1.035 m at scale
            // 2.3; a tip 0.23 m or more behind the mouth scales the body to the 0.001 floor.
            clipVis = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(TipHideIn * EnmaScale, TipHideOut * EnmaScale, tipFwd));
            Transform body = baseTr && baseTr != chainO[0] && chainO[0].IsChildOf(baseTr) ? baseTr : chainO[0];
            if (body)
            {
                if (!tipScaleKnown) { tipScaleKnown = true; tipScale0 = body.localScale; }
                body.localScale = tipScale0 * Mathf.Max(0.001f, clipVis);
            }
            clipK = k;
        }

        /// <summary>
        /// Recomputes the mouth point from the final lip positions; without both lips mouthNowKnown
        /// turns false and MouthNow falls back to Mouth.
        /// </summary>
        void MouthAfterPose()
        {
            // After the clip and the anchor: this reads where the lips ended up.
            FindLips();
            if (!lipC00 || !lipC10) { mouthNowKnown = false; return; }
            Vector3 fwd = enma ? enma.forward : base.transform.forward;
            mouthNow = (lipC00.position + lipC10.position) * 0.5f - fwd * MouthInset * EnmaScale;
            mouthNowKnown = true;
        }

        /// <summary>
        /// Ignores null and duplicates, so a ribbon is drawn once per frame.
        /// </summary>
        public void AddRibbon(TongueFxC t) { if (t && !Ribbons.Contains(t)) Ribbons.Add(t); }

        /// <summary>
        /// Walks backwards so removing a destroyed ribbon does not skip the next one. Nothing is
        /// drawn while RibbonsAtLips is off.
        /// </summary>
        void DrawRibbons()
        {
            if (!RibbonsAtLips) return;
            for (int i = Ribbons.Count - 1; i >= 0; i--)
            {
                TongueFxC t = Ribbons[i];
                if (!t) { Ribbons.RemoveAt(i); continue; }
                t.Draw(MouthNow);
            }
        }

        /// <summary>
        /// Subscribes the trace callback once; it only logs while TongueTrace is true.
        /// </summary>
        public static void HookTrace()
        {
            if (traceHooked) return;
            traceHooked = true;
            Camera.onPreCull += TracePreCull;
        }

        /// <summary>
        /// Runs at most once per frame, only for the main camera, and logs for each visible king
        /// how far the ribbons, nearest bone, chain and roots sit from the lip midpoint.
        /// </summary>
        static void TracePreCull(Camera cam)
        {
            if (!TongueTrace || cam != Camera.main || traceFrame == Time.frameCount) return;
            traceFrame = Time.frameCount;
            foreach (PathActor p in PathActors.Live)
            {
                if (!p || p.Kind != ActorKind.Naraka || !p.enma || !p.enma.gameObject.activeInHierarchy) continue;
                p.FindLips();
                Vector3 m = p.LipMid;
                string el = "";
                foreach (TongueFxC r in p.Ribbons)
                    if (r && r.Visible) el += " ribbon=" + (r.Root - m).magnitude.ToString("0.000");
                foreach (TongueFxC r in TongueFxC.All)
                    if (r && r.Visible && !p.Ribbons.Contains(r)) el += " freeRibbon=" + (r.Root - m).magnitude.ToString("0.000");
                string bones = "";
                if (p.tongueSmr && p.tongueSmr.bones != null)
                {
                    float bd = 1e9f; string bn = "";
                    foreach (Transform b in p.tongueSmr.bones)
                        if (b) { float d = (b.position - m).magnitude; if (d < bd) { bd = d; bn = b.name; } }
                    bones = " nearBone=" + bn + ":" + bd.ToString("0.000");
                    p.ChainFind();
                    if (ChainPoint(p.chainA, p.chainB, m, out Vector3 cp))
                        bones += " meshGap=" + (cp - m).magnitude.ToString("0.000")
                            + " out=" + p.anchorW.ToString("0.00") + " tipFwd=" + p.anchorTipFwd.ToString("0.00")
                            + (ClipTongue && p.chainO.Count > 0 ? " clipK=" + p.clipK + " tipVis=" + p.clipVis.ToString("0.00")
                            + " rootGap=" + Mathf.Max(p.tongueBase ? (p.tongueBase.position - m).magnitude : 0,
                                p.chainO[0] ? (p.chainO[0].position - m).magnitude : 0,
                                p.tBase2 ? (p.tBase2.position - m).magnitude : 0).ToString("0.000") : "");
                    // Every 15th frame the log also lists every tongue bone, named by the text
                    // after its last space, with its distance to the lip midpoint.
                    if (Time.frameCount % 15 == 0)
                    {
                        string bs = "";
                        foreach (Transform b in p.tongueSmr.bones)
                            if (b) bs += b.name.Substring(b.name.LastIndexOf(' ') + 1) + ":" + (b.position - m).magnitude.ToString("0.0") + " ";
                        bones += " bones[" + bs + "]";
                    }
                }
                CharacterBody owner = p.owner;
                Plugin.Log.LogInfo("PAIN_TONGUE9 f=" + Time.frameCount + " age=" + p.Age.ToString("0.000")
                    + " dt=" + Time.deltaTime.ToString("0.0000") + " yaw=" + p.kingYaw.ToString("0.0")
                    + " tongueBase=" + (p.tongueBase ? (p.tongueBase.position - m).magnitude.ToString("0.000") : "-")
                    + bones + " oldMouth=" + (p.Mouth - m).magnitude.ToString("0.000") + el
                    + " server=" + NetworkServer.active
                    + " ownerFlying=" + (owner && PainFlight.Flying(owner)).ToString()
                    + " tilt=" + Quaternion.Angle(Quaternion.identity, p.kingTilt).ToString("0.0"));
            }
        }

        /// <summary>
        /// Keeps the king's root bones from drifting sideways, then hides all its renderers while
        /// the camera is inside the head, close behind it, or, for a revival king, while
        /// EyesOpenShot.Current is set and the owner is controlled locally.
        /// </summary>
        void EnmaClear(float age)
        {
            // First call caches both " trall" roots with their starting local positions and every
            // renderer of the king and tongue.
            if (!enmaRootKnown)
            {
                enmaRootKnown = true;
                foreach (Transform t in enma.GetComponentsInChildren<Transform>(true))
                    if (t.name.EndsWith(" trall")) { enmaRoot = t; enmaRoot0 = t.localPosition; break; }
                foreach (Transform t in tongue.GetComponentsInChildren<Transform>(true))
                    if (t.name.EndsWith(" trall")) { tongueRoot = t; tongueRoot0 = t.localPosition; break; }
                List<Renderer> rs = new List<Renderer>();
                rs.AddRange(enma.GetComponentsInChildren<Renderer>(true));
                rs.AddRange(tongue.GetComponentsInChildren<Renderer>(true));
                enmaR = rs.ToArray();
            }
            if (enmaRoot) enmaRoot.localPosition = new Vector3(enmaRoot0.x, enmaRoot.localPosition.y, enmaRoot0.z);
            if (tongueRoot) tongueRoot.localPosition = new Vector3(tongueRoot0.x, tongueRoot.localPosition.y, tongueRoot0.z);
            enma.position += clearOff;
            tongue.position += clearOff;

            // bounds of the head's meshes, tongue excluded
            bool any = false;
            Bounds box = default(Bounds);
            foreach (Renderer r in enmaR)
            {
                if (!r || !(r is SkinnedMeshRenderer || r is MeshRenderer)) continue;
                // The tongue is left out so the hide test follows the head alone, not the lashing
                // tongue.
                if (tongue && r.transform.IsChildOf(tongue)) continue;
                if (!any) { box = r.bounds; any = true; }
                else box.Encapsulate(r.bounds);
            }
            if (!any) return;
            // The needed push and old inside flag only feed the log; the hide decision uses the
            // camera tests below.
            Vector3 need = CamClear.NeedBounds(box, out bool insideOld, 0.9f);
            bool inside = false;
            if (CamClear.CameraPos(out Vector3 camPos))
            {
                Bounds near = box;
                near.Expand(5f);
                float dist = Mathf.Sqrt(box.SqrDistance(camPos));
                Vector3 facing = enma ? Aim.Flat(enma.forward) : Vector3.zero;
                bool behind = facing.sqrMagnitude > 0.01f && Vector3.Dot(Aim.Flat(camPos - box.center), facing) < 0f;
                // && binds tighter than ||: hidden when inside the box grown by 5 m, or when
                // behind the king's facing and within 7 m of the box.
                inside = near.Contains(camPos) || behind && dist < 7f;
            }
            bool hide = inside || revival && EyesOpenShot.Current && owner && owner.hasEffectiveAuthority;
            foreach (Renderer r in enmaR)
                if (r) r.enabled = !hide;
            if (Time.time >= nextClearLog)
            {
                nextClearLog = Time.time + 0.5f;
                Plugin.Log.LogInfo("PAIN_KINGCLEAR age=" + age.ToString("0.0") + " centre=" + PainGravity.V(box.center)
                    + " ext=" + PainGravity.V(box.extents) + " off=" + clearOff.magnitude.ToString("0.0")
                    + " need=" + need.magnitude.ToString("0.0") + " inside=" + inside + " insideOld=" + insideOld
                    + " root=" + (enmaRoot ? "y" : "n"));
            }
        }

        /// <summary>
        /// Before age 1.2 the hold resets; on the first later frame it records the head position,
        /// and after that it moves king and tongue back by however far the head bone has drifted.
        /// </summary>
        void EnmaHold(float age)
        {
            // Cancels the head bone's drift once the king has risen.
            if (!headRef) headRef = jaw ? jaw.parent : null;
            if (!headRef) return;
            if (age < 1.2f) { headKnown = false; return; }
            if (!headKnown) { head0 = headRef.position; headKnown = true; return; }
            Vector3 shift = headRef.position - head0;
            // During withdrawal the vertical drift is kept, so the sink set in EnmaVisual still
            // shows.
            if (withdrawing) shift.y = 0f;
            enma.position -= shift;
            tongue.position -= shift;
        }

        /// <summary>
        /// Picks the flattest candidate stand behind the actor.
        /// </summary>
        void ChooseKingBase()
        {
            Vector3[] cand = new Vector3[]
            {
                new Vector3(0, 0, -6.5f),
                new Vector3(-3.6f, 0, -5.6f), new Vector3(3.6f, 0, -5.6f),
                new Vector3(0, 0, -4.8f),
                new Vector3(-5.2f, 0, -3.2f), new Vector3(5.2f, 0, -3.2f),
            };
            float actorY = base.transform.position.y;
            float bestScore = 1e9f;
            Vector3 fwd = Aim.Flat(base.transform.forward), side = Vector3.Cross(Vector3.up, fwd);
            foreach (Vector3 c in cand)
            {
                Vector3 w = base.transform.TransformPoint(c);
                float lo = 1e9f, hi = -1e9f, mean = 0f; int n = 0;
                foreach (Vector3 o in new[] { Vector3.zero, fwd * 3.5f, -fwd * 3.5f, side * 3.5f, -side * 3.5f })
                {
                    if (Physics.Raycast(w + o + Vector3.up * 8f, Vector3.down, out RaycastHit h, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                    { lo = Mathf.Min(lo, h.point.y); hi = Mathf.Max(hi, h.point.y); mean += h.point.y; n++; }
                }
                if (n < 4) continue;
                // flatness first, then closeness to the actor's height, with the centre stand preferred
                float s = (hi - lo) + 0.5f * Mathf.Abs(mean / n - actorY) + (c.z == -6.5f && c.x == 0 ? 0f : 0.6f);
                // Example: height spread 0.4, mean 1 m off the actor, side stand: 0.4 + 0.5 + 0.6
                // = 1.5; the same ground at the centre stand scores 0.9.
                if (s < bestScore) { bestScore = s; kingBaseL = c; }
            }
            Plugin.Log.LogInfo("PAIN_KINGBASE " + kingBaseL.x.ToString("0.0") + "," + kingBaseL.z.ToString("0.0") + " score=" + bestScore.ToString("0.00"));
        }

        /// <summary>
        /// Computed once per actor: choose the stand, sample five ground heights around it, and
        /// derive a ground offset and a tilt. If the centre ray misses, the offset stays 0 and the
        /// tilt identity.
        /// </summary>
        float KingGround()
        {
            float? Y(Vector3 w)
            {
                return Physics.Raycast(w + Vector3.up * 8f, Vector3.down, out RaycastHit h, 30f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? (float?)h.point.y : null;
            }
            if (kingGroundKnown) return kingGround;
            kingGroundKnown = true;
            ChooseKingBase();
            Vector3 o = base.transform.TransformPoint(kingBaseL);
            Vector3 fwd = Aim.Flat(base.transform.forward), side = Vector3.Cross(Vector3.up, fwd);
            float? c = Y(o), f = Y(o + fwd * 3.5f), b = Y(o - fwd * 3.5f), r = Y(o + side * 3.5f), l = Y(o - side * 3.5f);
            if (c.HasValue)
            {
                // Missing side samples fall back to the centre height. Example with the stand at
                // height 0: centre 1, three sides 1, one side 0 gives a weighted mean of 5/6,
                // about 0.83, capped at the lowest sample plus 0.6, so the offset is 0.6.
                float cc = c.Value, cf = f ?? cc, cb = b ?? cc, cr = r ?? cc, cl = l ?? cc;
                float lo = Mathf.Min(cc, Mathf.Min(Mathf.Min(cf, cb), Mathf.Min(cr, cl)));
                // centre weighted double, never more than 0.6 above the lowest sample
                kingGround = Mathf.Min((cc * 2f + cf + cb + cr + cl) / 6f, lo + 0.6f) - o.y;
                // tilt from the fore/aft and side height differences
                Vector3 nrm = Vector3.Cross(fwd * 7f + Vector3.up * (cf - cb),
                    side * 7f + Vector3.up * (cr - cl));
                nrm = -nrm.normalized;
                if (nrm.y < 0) nrm = -nrm;
                // Tilt beyond KingMaxTilt is scaled back along the arc. Example: 30 degrees gives
                // Slerp by 22/30, which lands at 22 degrees.
                if (Vector3.Angle(nrm, Vector3.up) > KingMaxTilt)
                    nrm = Vector3.Slerp(Vector3.up, nrm, KingMaxTilt / Vector3.Angle(nrm, Vector3.up));
                kingTilt = Quaternion.FromToRotation(Vector3.up, nrm);
                Plugin.Log.LogInfo("PAIN_KINGGROUND samples c=" + (cc - o.y).ToString("0.00")
                    + " f=" + (cf - o.y).ToString("0.00") + " b=" + (cb - o.y).ToString("0.00")
                    + " r=" + (cr - o.y).ToString("0.00") + " l=" + (cl - o.y).ToString("0.00"));
            }
            Plugin.Log.LogInfo("PAIN_KINGGROUND offset=" + kingGround.ToString("0.00")
                + " tilt=" + Quaternion.Angle(Quaternion.identity, kingTilt).ToString("0.0"));
            return kingGround;
        }

        /// <summary>
        /// Turns king and tongue together about a vertical axis through the head bone at the king's
        /// height, applying the one-time ground tilt on top of the yaw.
        /// </summary>
        void EnmaFace(float age)
        {
            // Turns head and tongue together about the head bone toward the face target.
            Vector3 pivot = headRef ? headRef.position : enma.position;
            Vector3 before = enma.position;
            if (KingYawSweep > 0f && !withdrawing)
            {
                // deterministic sweep in place of a target
                kingYaw = KingYawSweep * Mathf.Sin(Age * KingSweepRate);
            }
            else if (FaceTarget && !withdrawing)
            {
                Vector3 dir = FaceTarget.position - pivot;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.25f)      // too close: hold the last yaw
                {
                    float want = Vector3.SignedAngle(Aim.Flat(base.transform.forward), dir.normalized, Vector3.up);
                    kingYaw = Mathf.MoveTowardsAngle(kingYaw, want, KingTurn * Time.deltaTime);
                }
            }
            // The axis passes through the pivot's x and z but the king's own height, so the turn
            // moves the body around the head without lifting it.
            Quaternion swing = kingTilt * Quaternion.AngleAxis(kingYaw, Vector3.up);
            Vector3 axis = new Vector3(pivot.x, before.y, pivot.z);
            foreach (Transform x in new[] { enma, tongue })
            {
                x.position = axis + swing * (x.position - axis);
                x.rotation = swing * x.rotation;
            }
        }

        /// <summary>
        /// Estimated mouth: without a jaw, 3.2 times EnmaScale up and 6.5 m behind the actor (7.36
        /// m up at scale 2.3); with one, 0.8 times EnmaScale ahead of the jaw along the king's
        /// facing.
        /// </summary>
        public Vector3 Mouth
        {
            get
            {
                if (!jaw) return base.transform.position + Vector3.up * (3.2f * EnmaScale) - base.transform.forward * 6.5f;
                // look along the rig's facing rather than the bone's
                return jaw.position + (enma ? enma.forward : base.transform.forward) * (0.8f * EnmaScale);
            }
        }

        /// <summary>
        /// The mouth of the revival king belonging to this body, if one is live.
        /// </summary>
        public static System.Nullable<Vector3> RevivalMouth(CharacterBody b)
        {
            foreach (PathActor p in PathActors.Live)
            {
                if (!p || !p.revival || p.owner != b || p.Kind != ActorKind.Naraka || !p.enma) continue;
                return p.Mouth;
            }
            return null;
        }

        /// <summary>
        /// Records the shot time and which launcher fired. Points more than 1.9 times scaleMul
        /// above the actor count as upper; positive local x is right. Example: launcher (0.95,
        /// 2.15, 0.55) gives side 2.
        /// </summary>
        public void Fired(Vector3 at)
        {
            lastFire = Time.time;
            Vector3 d = base.transform.InverseTransformPoint(at);
            lastSide = d.y > 1.9f * scaleMul ? (d.x > 0 ? 2 : 3) : (d.x > 0 ? 0 : 1);
        }

        /// <summary>
        /// Prewarms the two props so the first spawn does not pay the import.
        /// </summary>
        public static void WarmProps()
        {
            if (!sGun && Media.HasModel("NgtArm"))
                sGun = Rigs.PropMesh("NgtArm", 0, out sGunMat);
            if (!sHand && Media.HasModel("AsuraHand"))
                sHand = Rigs.PropMesh("AsuraHand", 0, out sHandMat);
        }

        /// <summary>
        /// Finds the arm bones and builds the two guns and the two back arms, hidden until posed.
        /// </summary>
        void BuildAsuraWeapons()
        {
            foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
            {
                string n = t.name;
                if (n.EndsWith(" r upperarm")) asuRU = t;
                else if (n.EndsWith(" l upperarm")) asuLU = t;
                else if (n.EndsWith(" r forearm")) asuRF = t;
                else if (n.EndsWith(" l forearm")) asuLF = t;
            }
            guns = new Transform[2];
            backArms = new Transform[2];
            if (Media.HasModel("NgtArm"))
            {
                if (!sGun) sGun = Rigs.PropMesh("NgtArm", 0, out sGunMat);
                Mesh m = sGun; Material mat = sGunMat;
                for (int side = 0; side < 2; side++)
                {
                    Transform slot = new GameObject("gun" + side).transform;
                    slot.SetParent(base.transform, false);
                    GameObject g = new GameObject("mesh");
                    g.transform.SetParent(slot, false);
                    g.AddComponent<MeshFilter>().sharedMesh = m;
                    g.AddComponent<MeshRenderer>().sharedMaterial = mat;
                    Bounds b = m.bounds;
                    // Scales the mesh so its extents' length is 0.5 m, then offsets it so its
                    // bounds centre sits on the slot. Example: extents length 2 gives scale 0.25.
                    float s = 0.5f / Mathf.Max(0.01f, b.extents.magnitude);
                    g.transform.localScale = Vector3.one * s;
                    g.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                    g.transform.localPosition = g.transform.localRotation * (-b.center * s);
                    guns[side] = slot;
                    slot.gameObject.SetActive(false);
                }
            }
            if (Media.HasModel("AsuraHand"))
            {
                if (!sHand) sHand = Rigs.PropMesh("AsuraHand", 0, out sHandMat);
                Mesh m = sHand; Material mat = sHandMat;
                for (int side = 0; side < 2; side++)
                {
                    Transform slot = new GameObject("backArm" + side).transform;
                    slot.SetParent(base.transform, false);
                    GameObject g = new GameObject("mesh");
                    g.transform.SetParent(slot, false);
                    g.AddComponent<MeshFilter>().sharedMesh = m;
                    g.AddComponent<MeshRenderer>().sharedMaterial = mat;
                    Bounds b = m.bounds;
                    Vector3 ext = b.extents;
                    // The mesh's longest axis is turned to point backward, and the mesh is sized
                    // so its extents' length is 0.6 m.
                    Vector3 axis = ext.x >= ext.y && ext.x >= ext.z ? Vector3.right
                        : ext.y >= ext.z ? Vector3.up : Vector3.forward;
                    float s = 0.6f / Mathf.Max(0.01f, ext.magnitude);
                    Quaternion align = Quaternion.FromToRotation(axis, Vector3.back);
                    g.transform.localScale = Vector3.one * s;
                    g.transform.localRotation = align;
                    g.transform.localPosition = align * (-b.center * s);
                    backArms[side] = slot;
                    slot.gameObject.SetActive(false);
                }
            }
        }

        // Runs after the clip is applied, so rotations compose onto the pose.
        void AsuraPose(float age)
        {
            // Arms rise from age 0.6 to 1.5 and drop at once on withdrawal. The kick is 1 at a
            // shot and fades to 0 over 0.18 s, squared for a sharper fall.
            float kRise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.6f) / 0.9f)) * (withdrawing ? 0f : 1f);
            Vector3 axis = base.transform.right;
            float kick = Mathf.Clamp01(1f - (Time.time - lastFire) / 0.18f);
            kick *= kick;
            void W(Transform x, Vector3 ax, float deg) { if (x) x.rotation = Quaternion.AngleAxis(deg, ax) * x.rotation; }
            // arms raised forward; the side that fired kicks
            W(asuRU, axis, -78f * kRise + (lastSide == 0 ? 16f : 0f) * kick);
            W(asuLU, axis, -78f * kRise + (lastSide == 1 ? 16f : 0f) * kick);
            W(asuRF, axis, -8f * kRise - (lastSide == 0 ? 20f : 0f) * kick);
            W(asuLF, axis, -8f * kRise - (lastSide == 1 ? 20f : 0f) * kick);
            if (!asuSpine)
                foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
                    if (t.name.EndsWith(" spine1")) { asuSpine = t; break; }
            // A small spine lean: the shot kick plus a slow sway, halved.
            W(asuSpine, axis, (5f * kick + 4f * Mathf.Sin(age * 2.2f) * kRise) * 0.5f);
            spin += Time.deltaTime * (Time.time - lastFire < 0.4f ? 900f : 120f);
            if (guns != null)
                for (int side = 0; side < 2; side++)
                {
                    if (!guns[side]) continue;
                    Transform from = side == 0 ? asuRF : asuLF;
                    guns[side].gameObject.SetActive(kRise > 0.05f);
                    if (from)
                    {
                        // Direction from the forearm to its first child approximates the forearm's
                        // length; the gun sits 0.15 m past that child, pointed along it and rolled
                        // by spin.
                        Transform mesh = from.childCount > 0 ? from.GetChild(0) : from;
                        Vector3 fwd = mesh.position - from.position;
                        if (fwd.sqrMagnitude < 1e-4f) fwd = base.transform.forward;
                        guns[side].position = mesh.position + fwd.normalized * 0.15f;
                        guns[side].rotation = Quaternion.LookRotation(fwd.normalized, base.transform.up)
                            * Quaternion.AngleAxis(spin, Vector3.forward);
                    }
                    guns[side].localScale = Vector3.one * Mathf.Max(0.01f, kRise);
                }
            if (backArms != null)
                for (int side = 0; side < 2; side++)
                {
                    if (!backArms[side]) continue;
                    backArms[side].gameObject.SetActive(kRise > 0.05f);
                    // growing as they emerge, mirrored by side
                    Vector3 at = new Vector3(Mathf.Lerp(0.15f, 0.62f, kRise), Mathf.Lerp(1.25f, 1.4f, kRise), -0.25f) * scaleMul;
                    Vector3 toward = new Vector3(0.85f, 0.2f, 0.5f);
                    toward = Vector3.Lerp(Vector3.down, toward.normalized, kRise);
                    Quaternion aim = Quaternion.LookRotation(toward.normalized + Vector3.forward * 0.01f)
                        * Quaternion.AngleAxis(-8f * (side == lastSide - 2 ? kick : 0f), Vector3.right);
                    float sc = Mathf.Max(0.01f, kRise);
                    if (side == 0)
                    {
                        backArms[side].localPosition = at;
                        backArms[side].localRotation = aim;
                        backArms[side].localScale = Vector3.one * sc;
                    }
                    else
                    {
                        backArms[side].localPosition = new Vector3(-at.x, at.y, at.z);
                        backArms[side].localRotation = new Quaternion(aim.x, -aim.y, -aim.z, aim.w);
                        backArms[side].localScale = new Vector3(-sc, sc, sc);
                    }
                }
        }

        /// <summary>
        /// Preta visuals: after 0.4 s it creates the bubble and rim once, grows them with a slight
        /// wobble and the impact pulse, and raises the forearms forward and outward.
        /// </summary>
        void PretaPose(float age)
        {
            void W(Transform x, Vector3 ax, float deg) { if (x) x.rotation = Quaternion.AngleAxis(deg, ax) * x.rotation; }
            // a distortion field with a visible rim
            if (!pretaField && age > 0.4f)
            {
                Material fm = PainFx.Distort;
                pretaField = PainFx.MeshObj(base.transform, PainFx.Sphere,
                    fm ? fm : PainFx.EdgeMat, "pretaField");
                pretaRim = Fx.Additive(PainFx.EdgeTex);
                PainFx.MeshObj(pretaField.transform, PainFx.Sphere, pretaRim, "rim")
                    .transform.localScale = Vector3.one * 1.01f;
            }
            if (pretaField)
            {
                float u = Mathf.Clamp01((age - 0.4f) / 0.4f) * (withdrawing ? 0f : 1f);
                // The sphere mesh is scaled by twice BubbleR; u grows it in over 0.4 s from age
                // 0.4 and zeroes it on withdrawal.
                float R = BubbleR * 2f;
                pretaField.transform.position = base.transform.position + Vector3.up * 1.2f;
                // the bubble knocks outward when it takes a projectile
                float kp = Mathf.Exp(-(Time.time - pulseAt) * 9f) * (Time.time >= pulseAt ? 1f : 0f);
                pretaField.transform.localScale = Vector3.one * Mathf.Max(0.01f, R * u
                    * (1f + 0.02f * Mathf.Sin(age * 5f) + PulseScale * kp));
                pretaRim.SetColor("_TintColor", new Color(0.6f, 0.75f, 1f, (0.07f + PulseRim * kp) * u));
            }
            if (preRU == null)
                foreach (Transform t in rig.GetComponentsInChildren<Transform>(true))
                {
                    string n = t.name;
                    if (n.EndsWith(" r upperarm")) preRU = t;
                    else if (n.EndsWith(" l upperarm")) preLU = t;
                    else if (n.EndsWith(" r forearm")) preRF = t;
                    else if (n.EndsWith(" l forearm")) preLF = t;
                }
            float kRise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - 0.4f) / 0.4f)) * (withdrawing ? 0f : 1f);
            Vector3 aSide = base.transform.right, aUp = base.transform.up;
            W(preRU, aSide, -70f * kRise); W(preLU, aSide, -70f * kRise);
            W(preRU, aUp, -18f * kRise); W(preLU, aUp, 18f * kRise);
            W(preRF, aSide, -25f * kRise); W(preLF, aSide, -25f * kRise);
        }

        /// <summary>
        /// Idempotent. A normal king takes NarakaClose seconds to sink; everything else shrinks in
        /// 0.25 s. The server emits a poof for every kind except the non-revival king.
        /// </summary>
        public void Withdraw()
        {
            if (withdrawing) return;
            withdrawing = true;
            withdrawAt = Time.time + (Kind == ActorKind.Naraka && !revival ? NarakaClose : 0.25f);
            if (NetworkServer.active && (Kind != ActorKind.Naraka || revival))
                Fx.Emit(PathActors.PoofFx, base.transform.position + Vector3.up, Kind == ActorKind.Dog ? 3f : 1.3f,
                    base.transform.position, 1f, null);
        }

        /// <summary>0..1 progress through the withdrawal.</summary>
        float WithdrawK
        {
            get
            {
                if (!withdrawing) return 0f;
                return Mathf.Clamp01(1f - (withdrawAt - Time.time) / (Kind == ActorKind.Naraka && !revival ? NarakaClose : 0.25f));
            }
        }

        public float Age { get { return Time.time - born; } }

        /// <summary>
        /// Picks and samples the current clip segment, then applies the per-kind posing. Human
        /// first follows the smoothed view position and may play its speed-scaled run instead, and
        /// Dog hands off to DogVisual after the segment search.
        /// </summary>
        void LateUpdate()
        {
            if (!anim || timeline == null) return;
            float age = Age;
            float elapsed = 0f;
            int idx = timeline.Length - 1;
            if (Kind == ActorKind.Human)
            {
                Vector3 view = DogView();
                if (rig)
                {
                    if (!rigRotKnown) { rigRotKnown = true; rigRot0 = rig.localRotation; }
                    rig.position = view;
                    rig.rotation = dogViewRot * rigRot0;
                }
                // speed in metres per second, smoothed
                if (viewLastKnown && Time.deltaTime > 1e-4f)
                {
                    Vector3 dd = view - viewLast; dd.y = 0;
                    // Exponential smoothing at rate 12 per second; at 60 frames per second each
                    // frame moves about 18% of the way to the measured speed.
                    viewSpeed = Mathf.Lerp(viewSpeed, dd.magnitude / Time.deltaTime, 1f - Mathf.Exp(-Time.deltaTime * 12f));
                }
                viewLast = view; viewLastKnown = true;

                // Latches the end of the run. It settles when it ran and fell below 1.2 m/s, never
                // ran by age 0.35, reached age 3, or is withdrawing; after a real run it must stay
                // settled for 0.12 s.
                if (!humanRunEnded)
                {
                    if (viewSpeed > 2.5f) humanRan = true;
                    bool settled = (humanRan && viewSpeed < 1.2f) || (!humanRan && age > 0.35f)
                        || age >= 3f || withdrawing;
                    if (settled)
                    {
                        humanSlow += Time.deltaTime;
                        if (humanSlow > 0.12f || !humanRan || withdrawing) humanRunEnded = true;
                    }
                    else humanSlow = 0f;
                }

                if (!humanRunEnded && humanRan && anim && anim["run1"])
                {
                    // the run's own time is taken off the timeline's age afterwards
                    runAccumView += Time.deltaTime;
                    AnimationState st = anim["run1"];
                    // Run playback rate follows speed over 6.8 m/s, clamped to 0.8..1.8, looping
                    // over the clip length minus one frame. Example: 13 m/s gives 1.91, clamped to
                    // 1.8.
                    float f = (age * 30f * Mathf.Clamp(viewSpeed / 6.8f, 0.8f, 1.8f)) % Mathf.Max(1f, st.length * 30f - 1f);
                    Sample(anim, "run1", f, false);
                    if (trall) trall.localPosition = new Vector3(0f, trall.localPosition.y, 0f);
                    // Forces the next timeline sample to be treated as a new segment.
                    segIndex = -1;
                    return;
                }
                // The timeline resumes as if the run took no time. Example: 1.2 s of running at
                // age 2.0 gives timeline age 0.8, the second segment.
                age -= runAccumView;
            }
            // Finds the first segment that has not finished; elapsed ends at that segment's start.
            // Past the end, the last segment stays selected with elapsed at its start. Example:
            // Asura at age 2 gives segment 1, elapsed 0.55.
            for (int i = 0; i < timeline.Length; i++)
            {
                if (age < elapsed + timeline[i].secs) { idx = i; break; }
                elapsed += timeline[i].secs;
                if (i == timeline.Length - 1) elapsed -= timeline[i].secs;
            }
            if (Kind == ActorKind.Dog) { DogVisual(); return; }
            Seg s = timeline[idx];
            float t = Mathf.Clamp01((age - elapsed) / Mathf.Max(0.01f, s.secs));
            // Clips ending "_nut0" loop over f1 frames from the segment start; others play f0 to
            // f1 across the segment's seconds, so a segment with f0 equal to f1 holds that frame.
            float frame = s.clip.EndsWith("_nut0")
                ? ((age - elapsed) * 30f) % Mathf.Max(1f, s.f1)
                : Mathf.Lerp(s.f0, s.f1, t);
            Sample(anim, s.clip, frame, idx != segIndex);
            segIndex = idx;
            if (trall) trall.localPosition = new Vector3(0f, trall.localPosition.y, 0f);
            if (Kind == ActorKind.Asura) AsuraPose(age);
            if (Kind == ActorKind.Preta) PretaPose(age);
            if (Kind == ActorKind.Naraka && enma) EnmaVisual(age);
            // A normal king's rig sinks 2.2 m over the last 65% of NarakaClose; anything else
            // scales from 1 down to 0.01 over its 0.25 s.
            if (withdrawing)
            {
                if (Kind == ActorKind.Naraka && !revival)
                {
                    // sinks the body into the ground
                    float k = WithdrawK;
                    if (rig) rig.localPosition = new Vector3(0f, -2.2f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((k - 0.35f) / 0.65f)), 0f);
                }
                else
                {
                    float f = Mathf.Clamp01((withdrawAt - Time.time) / 0.25f);
                    base.transform.localScale = Vector3.one * Mathf.Max(0.01f, f);
                }
            }
        }

        /// <summary>
        /// When the state is not the current clip, stops the component and makes that state the
        /// only one at full weight and zero speed; then sets its time from the frame at 30 per
        /// second and samples once. Example: frame 45 is 1.5 s.
        /// </summary>
        static void Sample(Animation a, string clip, float frame, bool fresh)
        {
            if (!a) return;
            AnimationState st = a[clip];
            if (!st) return;
            if (!st.enabled || a.clip != st.clip)
            {
                a.Stop();
                st.enabled = true; st.weight = 1f; st.speed = 0f;
                a.clip = st.clip;
            }
            st.time = frame / 30f;
            a.Sample();
        }

        // Smoothed visual position: interpolated between physics steps on the server, eased elsewhere.
        Vector3 DogView()
        {
            if (NetworkServer.active && dFixKnown)
            {
                float k = Mathf.Clamp01((Time.time - dCurT) / Mathf.Max(0.0001f, Time.fixedDeltaTime));
                dView = Vector3.Lerp(dPrev, dCur, k);
                dogViewRot = Quaternion.Slerp(dPrevR, dCurR, k);
                if ((base.transform.position - dView).sqrMagnitude > 64f)
                {
                    dView = base.transform.position;
                    dogViewRot = base.transform.rotation;
                }
            }
            else
            {
                if (!dViewKnown || (base.transform.position - dView).sqrMagnitude > 64f)
                {
                    dView = base.transform.position;
                    dogViewRot = base.transform.rotation;
                    dViewKnown = true;
                }
                float k = 1f - Mathf.Exp(-Time.deltaTime * 15f);
                dView = Vector3.Lerp(dView, base.transform.position, k);
                dogViewRot = Quaternion.Slerp(dogViewRot, base.transform.rotation, k);
            }
            return dView;
        }

        // Procedural run and bite for the dog, applied on the rest pose each frame.
        void DogVisual()
        {
            if (!rigRotKnown) { rigRotKnown = true; rigRot0 = rig.localRotation; }
            rig.localRotation = rigRot0;
            if (dogBones == null)
            {
                if (anim) anim.Stop();
                dogBones = rig.GetComponentsInChildren<Transform>(true);
                dogRest = new Quaternion[dogBones.Length];
                for (int k = 0; k < dogBones.Length; k++)
                {
                    dogRest[k] = dogBones[k].localRotation;
                    string n = dogBones[k].name;
                    int sp = n.IndexOf(' ');
                    // Bones are indexed by the name text after the first space, which is how Rot,
                    // DogHeads and DogJaws name them.
                    dogIdx[sp >= 0 ? n.Substring(sp + 1) : n] = k;
                }
            }
            for (int k = 0; k < dogBones.Length; k++) dogBones[k].localRotation = dogRest[k];
            // hidden while the camera is inside it
            Camera cam = Camera.main;
            if (cam)
            {
                if (dogRends == null) dogRends = rig.GetComponentsInChildren<Renderer>(true);
                bool hide = false;
                Vector3 camPos = cam.transform.position;
                foreach (Renderer r in dogRends)
                    if (r && r.bounds.SqrDistance(camPos) < DogCamClear * DogCamClear) { hide = true; break; }
                if (hide != dogHidden)
                {
                    dogHidden = hide;
                    foreach (Renderer r in dogRends)
                        if (r) r.enabled = !hide;
                }
            }
            Vector3 view = DogView();
            Vector3 vel = (view - lastPos) / Mathf.Max(0.0001f, Time.deltaTime);
            lastPos = view;
            viewSpd = Mathf.Lerp(viewSpd, new Vector2(vel.x, vel.z).magnitude, 1f - Mathf.Exp(-Time.deltaTime * 10f));
            // Run blend reaches 1 at 6 m/s and sets the gait between 1.2 and 3.1 cycles per
            // second.
            float run = Mathf.Clamp01(viewSpd / 6f);
            runPhase += Time.deltaTime * Mathf.Lerp(1.2f, 3.1f, run) * Mathf.PI * 2f;
            bool biting = Time.time < biteUntil;
            float bt = biting ? Mathf.Clamp01(1f - (biteUntil - Time.time) / BiteLen) : 0f;
            // Over a bite's BiteLen: windUp rises through the first 35% and fades over the next
            // 12%; snap rises from 35% to 55% and fades to the end. Example: 90% of the way in
            // gives a wind-up of 0.167 and a snap of 0.5.
            float windUp = biting ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(bt / 0.35f))
                * (bt < 0.35f ? 1f : Mathf.Clamp01(1f - (bt - 0.35f) / 0.12f)) : 0f;
            float snap = biting ? (bt < 0.35f ? 0f
                : bt < 0.55f ? Mathf.SmoothStep(0f, 1f, (bt - 0.35f) / 0.2f)
                : Mathf.Clamp01(1f - (bt - 0.55f) / 0.45f)) : 0f;
            Vector3 R = base.transform.right;
            // Rotates the named bone about the actor's world right axis; names not in dogIdx are
            // skipped.
            void Rot(string bone, float deg)
            {
                if (dogIdx.TryGetValue(bone, out int bi))
                    dogBones[bi].rotation = Quaternion.AngleAxis(deg, R) * dogBones[bi].rotation;
            }
            float sn = Mathf.Sin(runPhase), cs = Mathf.Cos(runPhase);
            Rot("l thigh", 42f * sn * run);
            Rot("r thigh", 42f * Mathf.Sin(runPhase + 0.5f) * run);
            Rot("l calf", -30f * Mathf.Max(0f, cs) * run);
            Rot("r calf", -30f * Mathf.Max(0f, Mathf.Cos(runPhase + 0.5f)) * run);
            Rot("l upperarm", -44f * Mathf.Sin(runPhase + Mathf.PI) * run);
            Rot("r upperarm", -44f * Mathf.Sin(runPhase + Mathf.PI + 0.5f) * run);
            Rot("l forearm", 34f * Mathf.Max(0f, -cs) * run);
            Rot("r forearm", 34f * Mathf.Max(0f, -Mathf.Cos(runPhase + 0.5f)) * run);
            Rot("spine", 10f * cs * run - 5f * windUp + 6f * snap);
            Rot("spine1", -8f * cs * run);
            Rot("tail", 15f * sn * (1f - 0.5f * run) - 12f * run);
            Rot("neck", -4f * sn * run + 12f * run - 18f * windUp + 26f * snap);
            foreach (string h in DogHeads)
                Rot(h, 5f * Mathf.Sin(runPhase * 0.5f + h.Length) - 6f * run + 10f * windUp - 14f * snap);
            foreach (string j in DogJaws)
                Rot(j, 14f * run + 44f * windUp - 10f * snap + 6f * Mathf.Max(0f, Mathf.Sin(Time.time * 3f + j.Length)) * (1f - run));
            rig.localPosition = new Vector3(0f, Mathf.Abs(sn) * 0.26f * run * scaleMul, (1f * snap - 0.25f * windUp) * scaleMul);
            // The rig's rotation relative to the transform is moved onto the smoothed view
            // rotation, then its position is shifted by the view offset.
            rig.rotation = dogViewRot * Quaternion.Inverse(base.transform.rotation) * rig.rotation;
            rig.position += view - base.transform.position;
            if (withdrawing)
            {
                float f = Mathf.Clamp01((withdrawAt - Time.time) / 0.25f);
                base.transform.localScale = Vector3.one * Mathf.Max(0.01f, f);
            }
        }

        /// <summary>
        /// Server schedule in ages: first missile at 2.05 s, final beam at 4.6 s, first bite at 0.8
        /// s, and the dog's split generation.
        /// </summary>
        void ServerStart()
        {
            nextShot = 2.05f;
            finalAt = 4.6f;
            biteReady = 0.8f;
            if (Kind == ActorKind.Dog) splitDepth = parentDog ? parentDog.splitDepth + 1 : 0;
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            if (Kind == ActorKind.Dog || Kind == ActorKind.Human)
            {
                // Keeps the last two physics-step poses for DogView; the first step seeds both
                // with the same pose.
                if (!dFixKnown)
                {
                    dFixKnown = true;
                    dCur = base.transform.position;
                    dCurR = base.transform.rotation;
                }
                dPrev = dCur;
                dPrevR = dCurR;
                dCur = base.transform.position;
                dCurR = base.transform.rotation;
                dCurT = Time.fixedTime;
            }
            float age = Age;
            if (withdrawing)
            {
                if (Time.time >= withdrawAt) NetworkServer.Destroy(base.gameObject);
                return;
            }
            // When the owner is gone or dead, the actor leaves, but not before age 0.5.
            if (!owner || !owner.healthComponent || !owner.healthComponent.alive)
            {
                if (age > 0.5f) Withdraw();
                return;
            }
            if (age >= duration + (Kind == ActorKind.Human ? runAccum : 0f))
            {
                Withdraw();
                return;
            }
            // Any exception in a tick is logged and ends the actor.
            try
            {
                switch (Kind)
                {
                    case ActorKind.Asura:
                        AsuraTick(age);
                        break;
                    case ActorKind.Animal:
                        // Animal spawns one dog at age 0.9, 4 m ahead, dropped onto the ground,
                        // aimed at the same target.
                        if (!dogSpawned && age >= 0.9f)
                        {
                            dogSpawned = true;
                            Vector3 at = base.transform.position + base.transform.forward * 4f;
                            PathActor dog = PathActors.Spawn(ActorKind.Dog, owner, Combat.Ground(at + Vector3.up * 3f, 30f), base.transform.forward, target, 1f, false);
                            Fx.Emit(Fx.SlamImpact, dog.transform.position, 7f, dog.transform.position, 0f, null);
                        }
                        break;
                    case ActorKind.Preta:
                        PretaTick(age);
                        break;
                    case ActorKind.Human:
                        HumanTick(age);
                        break;
                    case ActorKind.Naraka:
                        if (!revival) NarakaTick(age);
                        break;
                    case ActorKind.Dog:
                        DogTick(age);
                        break;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("PAIN_PATHS " + Kind + " " + e.Message);
                Withdraw();
            }
        }

        Vector3 Chest { get { return base.transform.position + Vector3.up * (1.3f * scaleMul); } }

        /// <summary>
        /// Nearest valid target strictly within range, measured from a point and optionally needing
        /// line of sight; null when none.
        /// </summary>
        CharacterBody Nearest(Vector3 from, float range, bool sight)
        {
            CharacterBody best = null;
            float bd = range * range;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!Combat.TargetBody(b, owner)) continue;
                float d = (b.corePosition - from).sqrMagnitude;
                if (d >= bd) continue;
                if (sight && !Combat.Visible(from, b.corePosition)) continue;
                bd = d;
                best = b;
            }
            return best;
        }

        /// <summary>
        /// Turns toward the flat direction at up to 540 degrees per second of fixed time.
        /// </summary>
        void Face(Vector3 p)
        {
            Vector3 dir = Aim.Flat(p - base.transform.position);
            base.transform.rotation = Quaternion.RotateTowards(base.transform.rotation,
                Quaternion.LookRotation(dir, Vector3.up), 540f * Time.fixedDeltaTime);
        }

        /// <summary>
        /// Interception runs first; while sawing it returns before the missile code. Missiles fire
        /// every 0.14 s from age 2.05 until 0.3 s before the final beam, at up to roughly 17,
        /// cycling foes within 60 m and the four launchers.
        /// </summary>
        void AsuraTick(float age)
        {
            AsuraIntercept();
            if (age >= nextShot && age < finalAt - 0.3f)
            {
                nextShot = age + 0.14f;
                List<CharacterBody> foes = new List<CharacterBody>();
                foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                    if (Combat.TargetBody(b, owner) && (b.corePosition - Chest).sqrMagnitude < 3600f) foes.Add(b);
                if (foes.Count > 0)
                {
                    CharacterBody foe = foes[missiles % foes.Count];
                    missiles++;
                    float side = missiles % 2 == 0 ? 1f : -1f;
                    Vector3 launcher = AsuraLaunchers[missiles % AsuraLaunchers.Length];
                    Vector3 from = base.transform.TransformPoint(launcher * scaleMul);
                    Vector3 aimAt = foe.corePosition + Random.insideUnitSphere * 0.6f;
                    Face(foe.corePosition);
                    EffectManager.SpawnEffect(PathActors.MissileFx, new EffectData { origin = from, start = aimAt, genericFloat = -1f, rootObject = base.gameObject }, true);
                    if (MissilePrefab && RoR2.Projectile.ProjectileManager.instance)
                    {
                        // Missiles leave mostly upward, tilted 0.35 toward the front and
                        // alternately to each side, and the projectile is given the foe as its
                        // target.
                        Vector3 up = (base.transform.forward * 0.35f + Vector3.up + base.transform.right * side * 0.35f).normalized;
                        Combat.Source = "R.asura.missile";
                        RoR2.Projectile.ProjectileManager.instance.FireProjectile(new RoR2.Projectile.FireProjectileInfo
                        {
                            projectilePrefab = MissilePrefab,
                            position = from,
                            rotation = Util.QuaternionSafeLookRotation(up),
                            owner = owner.gameObject,
                            damage = owner.damage * Tuning.AsuraMissileDamage.Value,
                            force = 250f,
                            crit = owner.RollCrit(),
                            damageColorIndex = DamageColorIndex.Default,
                            target = foe.gameObject,
                            damageTypeOverride = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special),
                        });
                        if (missiles <= 2 || missiles % 8 == 0)
                            Plugin.Log.LogInfo("PAIN_PATHS asura missile " + missiles + " -> " + PainGravity.Name(foe));
                    }
                }
            }
            // One beam at the final age: the target if alive, otherwise the nearest visible foe
            // within 50 m. It reaches at least 20 m or 8 m past the target, hits everything in a
            // 1.8 m capsule with one shared crit roll, and knocks survivors back.
            if (!finalDone && age >= finalAt)
            {
                finalDone = true;
                CharacterBody t = target && target.healthComponent && target.healthComponent.alive ? target : Nearest(Chest, 50f, true);
                if (t)
                {
                    Face(t.corePosition);
                    Vector3 o = base.transform.TransformPoint(AsuraLaunchers[0] * scaleMul);
                    Vector3 dir = (t.corePosition - o).normalized;
                    Vector3 end = o + dir * Mathf.Max(20f, Vector3.Distance(o, t.corePosition) + 8f);
                    EffectManager.SpawnEffect(PathActors.BeamFx, new EffectData { origin = o, start = end, scale = 1.4f }, true);
                    List<HurtBox> hits = new List<HurtBox>();
                    Combat.Capsule(owner, o, end, 1.8f, hits, new HashSet<HealthComponent>());
                    bool crit = owner.RollCrit();
                    foreach (HurtBox h in hits)
                    {
                        Combat.Source = "R.asura.final";
                        Combat.Deal(owner, h, Combat.Point(h, o), Tuning.AsuraFinalDamage.Value, 1f, crit, Vector3.zero,
                            DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                        CharacterBody hb = h.healthComponent.body;
                        if (hb && h.healthComponent.alive)
                            PainGravity.Repel(owner, hb, (dir + Vector3.up * 0.25f).normalized * 30f, 1f, 0.7f, DamageSource.Special, "R.asura.final", false);
                    }
                    Plugin.Log.LogInfo("PAIN_PATHS asura final shot hits=" + hits.Count + " missiles=" + missiles);
                }
            }
        }

        /// <summary>
        /// Loaded once on first read; later reads return the cached result, which may be null.
        /// </summary>
        public static GameObject MissilePrefab
        {
            get
            {
                if (!missileLoaded)
                {
                    missileLoaded = true;
                    missilePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MissileProjectile");
                    if (!missilePrefab) Plugin.Log.LogWarning("PAIN_PATHS no MissileProjectile");
                }
                return missilePrefab;
            }
        }

        // Takes over one of the owner's pulls in range and saws at the pulled body.
        void AsuraIntercept()
        {
            if (sawing)
            {
                float t = Time.time - sawStart;
                CharacterBody b = sawing.body;
                if (!b || !sawing.enabled || sawing.mode != GravMode.Pull) { EndSaw(); return; }
                Vector3 d = b.corePosition - base.transform.position;
                d.y = 0f;
                Vector3 stand = b.footPosition - Aim.Flat(d) * (b.radius + 1.4f);
                stand.y = Combat.Ground(stand + Vector3.up * 3f, 10f).y;
                base.transform.position = Vector3.MoveTowards(base.transform.position, stand, 30f * Time.fixedDeltaTime);
                Face(b.corePosition);
                if (t > 0.12f + sawHits * 0.1f && sawHits < 6)
                {
                    sawHits++;
                    Combat.Source = "R.asura.saw";
                    Combat.Deal(owner, b.mainHurtBox, b.corePosition, Tuning.AsuraSawDamage.Value, 0.5f, owner.RollCrit(), Vector3.zero,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                    if (sawHits == 1)
                        EffectManager.SpawnEffect(PathActors.SawFx, new EffectData { origin = b.corePosition, start = Chest, genericFloat = 0.75f, rootObject = base.gameObject }, true);
                }
                if (t > 0.8f) EndSaw();
                return;
            }
            if (Age < 1f || Age > duration - 1f) return;
            foreach (PainGravity g in PainGravity.Active)
            {
                if (!g || g.owner != owner || g.mode != GravMode.Pull || !g.body || intercepted.Contains(g.body) || g.paused) continue;
                float d = Vector3.Distance(g.Core, Chest);
                if (d > 9f) continue;
                intercepted.Add(g.body);
                sawing = g;
                g.paused = true;
                g.endAt++;
                sawStart = Time.time;
                sawHits = 0;
                home = base.transform.position;
                Plugin.Log.LogInfo("PAIN_PATHS asura intercepts " + PainGravity.Name(g.body) + " d=" + d.ToString("0.0"));
                return;
            }
        }

        /// <summary>
        /// Lets the taken pull resume and clears the saw state.
        /// </summary>
        void EndSaw()
        {
            if (sawing)
            {
                sawing.paused = false;
                Plugin.Log.LogInfo("PAIN_PATHS asura releases " + (sawing.body ? PainGravity.Name(sawing.body) : "?") + " hits=" + sawHits);
            }
            sawing = null;
        }

        public static float BubbleR { get { return Tuning.PretaRadius.Value; } }

        /// <summary>Marks the nearest bubble within six metres of the impact for a pulse.</summary>
        public static void PretaPulse(Vector3 centre)
        {
            // Starts from 36, the square of 6 m; ties keep the earlier bubble.
            PathActor best = null; float bd = 36f;
            foreach (PathActor p in PathActors.Live)
            {
                if (!p || p.Kind != ActorKind.Preta) continue;
                float d = (p.transform.position + Vector3.up * 1.2f - centre).sqrMagnitude;
                if (d < bd) { bd = d; best = p; }
            }
            if (best) best.pulseAt = Time.time;
        }

        /// <summary>
        /// Spawns the guard while none exists during the first second, on the owner's team and
        /// invincible, then taunts every TauntEvery seconds after age 0.4. From 0.4 it destroys
        /// each enemy-team projectile inside the bubble and gives the owner a barrier of 3% of full
        /// health, so 30 on 1000 health.
        /// </summary>
        void PretaTick(float age)
        {
            if (!guard && age < 1f && PathActors.PretaGuardPrefab)
            {
                GameObject g = Object.Instantiate(PathActors.PretaGuardPrefab,
                    base.transform.position + Vector3.up * 1.2f, Quaternion.identity);
                guard = g.GetComponent<CharacterBody>();
                if (guard.teamComponent) guard.teamComponent.teamIndex = owner.teamComponent.teamIndex;
                g.AddComponent<PretaGuardLink>().Actor = this;
                NetworkServer.Spawn(g);
                guard.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
                Plugin.Log.LogInfo("PAIN_PATHS preta guard up at=" + PainGravity.V(g.transform.position));
            }
            if (guard && age >= nextTaunt && age > 0.4f) { nextTaunt = age + TauntEvery; Taunt(); }
            if (age < 0.4f) return;
            float R = BubbleR;
            Vector3 centre = base.transform.position + Vector3.up * 1.2f;
            var ps = InstanceTracker.GetInstancesList<RoR2.Projectile.ProjectileController>();
            for (int i = ps.Count - 1; i >= 0; i--)
            {
                RoR2.Projectile.ProjectileController p = ps[i];
                if (!p || !p.teamFilter || p.teamFilter.teamIndex == owner.teamComponent.teamIndex) continue;
                Vector3 at = p.transform.position;
                if ((at - centre).sqrMagnitude > R * R)
                {
                    // With tracing on, projectiles within 11 m but outside the bubble are logged
                    // once each by instance id.
                    if (PretaTrace && (at - centre).sqrMagnitude < 121f && seenOut.Add(p.GetInstanceID()))
                        Plugin.Log.LogInfo("PAIN_PRETA outside (not absorbed) d=" + (at - centre).magnitude.ToString("0.0") + " " + p.name.Replace("(Clone)", ""));
                    continue;
                }
                if (PretaTrace)
                    Plugin.Log.LogInfo("PAIN_PRETA inside (absorbed) d=" + (at - centre).magnitude.ToString("0.0") + " R=" + R.ToString("0.0"));
                EffectManager.SpawnEffect(PathActors.AbsorbFx, new EffectData { origin = at, start = centre + Vector3.up * 0.3f }, true);
                Object.Destroy(p.gameObject);
                absorbed++;
                if (absorbed <= 3 || absorbed % 10 == 0)
                    Plugin.Log.LogInfo("PAIN_PATHS preta absorbed " + absorbed + " (" + p.name.Replace("(Clone)", "") + ")");
                if (owner.healthComponent) owner.healthComponent.AddBarrier(owner.healthComponent.fullCombinedHealth * 0.03f);
            }
        }

        // Points nearby enemy AIs at the guard.
        void Taunt()
        {
            HurtBox gh = guard ? guard.mainHurtBox : null;
            int n = 0;
            Vector3 c = base.transform.position + Vector3.up * 1.2f;
            foreach (CharacterMaster m in CharacterMaster.readOnlyInstancesList)
            {
                if (!m || m.teamIndex == owner.teamComponent.teamIndex) continue;
                CharacterBody b = m.GetBody();
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                if ((b.corePosition - c).sqrMagnitude > TauntRadius * TauntRadius) continue;
                foreach (RoR2.CharacterAI.BaseAI ai in m.GetComponents<RoR2.CharacterAI.BaseAI>())
                {
                    if (!ai || ai.currentEnemy == null) continue;
                    ai.currentEnemy.gameObject = guard.gameObject;
                    if (gh) ai.currentEnemy.bestHurtBox = gh;
                    ai.enemyAttention = ai.enemyAttentionDuration;
                    n++;
                }
            }
            if (n != taunted)
            {
                taunted = n;
                Plugin.Log.LogInfo("PAIN_PATHS preta taunts " + n);
            }
        }

        public void GuardHit(Vector3 at)
        {
            if (Kind == ActorKind.Preta)
                EffectManager.SpawnEffect(PathActors.AbsorbFx, new EffectData { origin = at, start = base.transform.position + Vector3.up * 1.5f }, true);
        }

        /// <summary>
        /// Server-side cleanup so the guard does not outlive the actor.
        /// </summary>
        void OnDisable()
        {
            if (guard && NetworkServer.active)
            {
                NetworkServer.Destroy(guard.gameObject);
                guard = null;
            }
        }

        /// <summary>
        /// Finds a live target, runs to it, then counts from the run's end: grabs with a pull at
        /// 0.55 s and judges at 2.25 s. With no target in range it leaves after age 1.
        /// </summary>
        void HumanTick(float age)
        {
            if (!target || !target.healthComponent || !target.healthComponent.alive)
            {
                target = Nearest(Chest, 40f, true) ?? Nearest(Chest, 25f, false);
                if (!target)                    // nothing alive in range: leave
                { if (age > 1f) Withdraw(); return; }
                Plugin.Log.LogInfo("PAIN_PATHS human target " + PainGravity.Name(target) + " d=" + Vector3.Distance(target.corePosition, base.transform.position).ToString("0.0"));
            }
            Vector3 toF = target.corePosition - base.transform.position;
            float reach = target.radius + 1.5f;
            Vector3 d2f = new Vector3(toF.x, 0, toF.z);
            float horiz = d2f.magnitude;
            // The run ends when the actor is within the target's radius plus 1.5 m horizontally,
            // or at age 2.6.
            if (!grabbed && running && (horiz <= reach || age > 2.6f))
            {
                running = false;
                Plugin.Log.LogInfo("PAIN_PATHS human reached " + PainGravity.Name(target) + " d=" + horiz.ToString("0.0") + " after " + age.ToString("0.0") + " s");
            }
            if (running)
            {
                runAccum += Time.fixedDeltaTime;
                Vector3 rfwd = horiz > 0.01f ? d2f / horiz : base.transform.forward;
                // never cover more than the distance still left
                float step = Mathf.Min(HumanRunSpeed * Time.fixedDeltaTime, horiz - reach + 0.05f);
                Vector3 np = base.transform.position;
                Vector3 np2 = np + rfwd * Mathf.Max(0f, step);
                // A hit with a normal whose y is below 0.6 counts as wall, and the actor holds in
                // place that step.
                if (Physics.SphereCast(np + Vector3.up * 1f, 0.35f, rfwd, out RaycastHit wh, step + 0.3f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && wh.normal.y < 0.6f)
                    np2 = np;                                   // against a wall: hold
                if (Combat.TryGround(np2 + Vector3.up * 1.5f, 4f, out Vector3 gp)) np2.y = gp.y;
                else np2.y = np.y - 9.8f * Time.fixedDeltaTime;   // over a ledge: drop
                base.transform.position = np2;
                Face(target.corePosition);
                return;
            }
            float since = age - runAccum;
            Face(target.corePosition);
            if (!grabbed && since >= 0.55f)
            {
                grabbed = true;
                PathActor self = this;
                CharacterBody tb = target;
                // Holds the target 1.3 m up, in front by its radius plus 1; if the actor is gone
                // the target is held where it is.
                PainGravity.Pull(owner, target, () =>
                {
                    if (!self) return tb ? tb.corePosition : Vector3.zero;
                    return self.transform.position + self.transform.forward * (tb ? tb.radius + 1f : 1.5f) + Vector3.up * 1.3f;
                }, 16f, 1.7f, DamageSource.Special, "R.human", null, true);
                EffectManager.SpawnEffect(PathActors.SoulFx, new EffectData
                {
                    origin = target.corePosition,
                    start = base.transform.position + Vector3.up * 1.4f + base.transform.forward * 0.6f,
                    genericFloat = 1.6f,
                    rootObject = target.gameObject,
                }, true);
            }
            if (grabbed && !judged && since >= 2.25f)
            {
                judged = true;
                HealthComponent hc = target.healthComponent;
                // Bosses and champions are never executed; others at or below the HumanExecute
                // health fraction get a one-point hit, then a forced kill if still alive.
                // Otherwise the hit deals HumanDamage, 1.2 times for big targets, plus an 80% slow
                // for 1.5 s or 2.5 s.
                bool big = target.isBoss || target.isChampion;
                float frac = hc.combinedHealthFraction;
                if (!big && frac <= Tuning.HumanExecute.Value)
                {
                    Combat.Source = "R.human.execute";
                    Combat.Deal(owner, target.mainHurtBox, target.corePosition, 1f, 1f, false, Vector3.zero,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                    if (hc.alive)
                        hc.Suicide(owner.gameObject, base.gameObject, new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special));
                    Plugin.Log.LogInfo("PAIN_PATHS human executes " + PainGravity.Name(target) + " at " + frac.ToString("0.00"));
                    return;
                }
                Combat.Source = "R.human";
                Combat.Deal(owner, target.mainHurtBox, target.corePosition, Tuning.HumanDamage.Value * (big ? 1.2f : 1f), 1f, owner.RollCrit(), Vector3.zero,
                    DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                if (hc.alive && RoR2Content.Buffs.Slow80)
                    target.AddTimedBuff(RoR2Content.Buffs.Slow80, big ? 2.5f : 1.5f);
                Plugin.Log.LogInfo("PAIN_PATHS human extraction damage " + PainGravity.Name(target) + " boss=" + big + " hp=" + frac.ToString("0.00"));
            }
        }

        /// <summary>
        /// At age 2.4 the tongue grabs the three nearest visible foes within 22 m of the mouth and
        /// holds them beside the king; damage ticks every 0.55 s from 0.5 s later, about four in
        /// all, and at 4.6 the jaws deal triple damage, release them and shake the screen.
        /// </summary>
        void NarakaTick(float age)
        {
            Vector3 mouth = Mouth;
            if (!lashed && age >= 2.4f)
            {
                lashed = true;
                List<KeyValuePair<float, CharacterBody>> near = new List<KeyValuePair<float, CharacterBody>>();
                foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
                {
                    if (!Combat.TargetBody(b, owner)) continue;
                    float d = Vector3.Distance(b.corePosition, mouth);
                    if (d < 22f && Combat.Visible(mouth, b.corePosition))
                        near.Add(new KeyValuePair<float, CharacterBody>(d, b));
                }
                near.Sort((x, y) => x.Key.CompareTo(y.Key));
                for (int i = 0; i < near.Count && held.Count < 3; i++)
                {
                    CharacterBody b = near[i].Value;
                    held.Add(b);
                    Vector3 m = mouth;
                    PathActor self = this;
                    int slot = held.Count;
                    // Slots 1 to 3 sit 1.5 m apart across the actor's right axis; if the actor is
                    // gone they fall back to the mouth position captured at the lash.
                    PainGravity.Pull(owner, b, () => self
                        ? self.transform.position + Vector3.up * 2.6f - self.transform.forward * 1.2f + self.transform.right * (slot - 2) * 1.5f
                        : m, 20f, 2.2f, DamageSource.Special, "R.naraka", null, true);
                    EffectManager.SpawnEffect(PathActors.TongueFx, new EffectData
                    {
                        origin = mouth, start = b.corePosition, genericFloat = 2.3f, rootObject = b.gameObject, genericUInt = NetId,
                    }, true);
                }
                nextTick = age + 0.5f;
                Plugin.Log.LogInfo("PAIN_PATHS naraka tongue holds " + held.Count);
            }
            if (lashed && !chomped && age >= nextTick && age < 4.6f)
            {
                nextTick = age + 0.55f;
                foreach (CharacterBody b in held)
                {
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    Combat.Source = "R.naraka.tick";
                    Combat.Deal(owner, b.mainHurtBox, b.corePosition, Tuning.NarakaDamage.Value, 0.6f, false, Vector3.zero,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                }
            }
            if (lashed && !chomped && age >= 4.6f)
            {
                chomped = true;
                bool crit = owner.RollCrit();
                foreach (CharacterBody b in held)
                {
                    if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                    Combat.Source = "R.naraka.jaws";
                    Combat.Deal(owner, b.mainHurtBox, b.corePosition, Tuning.NarakaDamage.Value * 3f, 1f, crit, Vector3.zero,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                    Fx.Emit(Fx.Hit, b.corePosition, 2f, b.corePosition, 0f, null);
                    PainGravity.Release(b);
                }
                ShakeEmitter.CreateSimpleShakeEmitter(mouth, new Wave { amplitude = 1.5f, frequency = 18f }, 0.4f, 40f, true);
            }
        }

        /// <summary>
        /// Retargets every 1.5 s or on death, continues a leap in progress, idles or coasts without
        /// a target, may start a leap, steers, then bites within reach plus 0.5 m every 0.75 s with
        /// damage landing 0.22 s later.
        /// </summary>
        void DogTick(float age)
        {
            if (!target || !target.healthComponent || !target.healthComponent.alive || age > retargetAt)
            {
                target = PickDogTarget();
                retargetAt = age + 1.5f;
            }
            // The extra 0.05 s lets one more DogLeap call land the dog at k of 1; landing sets
            // leapUntil to -1 so the window closes.
            if (Time.time < leapUntil || (leapUntil > 0f && Time.time < leapUntil + 0.05f))
            {
                DogLeap();
                return;
            }
            if (!target && DogSmooth && DogSteerMode == 2)
            {
                dogVel = Vector3.MoveTowards(dogVel, Vector3.zero, 30f * Time.fixedDeltaTime);
                DogGround(base.transform.position + new Vector3(dogVel.x, 0f, dogVel.z) * Time.fixedDeltaTime);
                return;
            }
            if (!target)
            {
                if (DogSmooth && DogSteerMode != 3)
                {
                    dogSpeed = Mathf.MoveTowards(dogSpeed, 0f, DogBrake * 0.7f * Time.fixedDeltaTime);
                    dogVel = Aim.Flat(base.transform.forward) * dogSpeed;
                    DogGround(base.transform.position + dogVel * Time.fixedDeltaTime);
                    return;
                }
                dogVel = Vector3.MoveTowards(dogVel, Vector3.zero, 30f * Time.fixedDeltaTime);
                DogGround(base.transform.position);
                return;
            }
            Vector3 pos = base.transform.position;
            Vector3 to = target.footPosition - pos;
            Vector3 flat = new Vector3(to.x, 0f, to.z);
            float d = flat.magnitude;
            // Example: scaleMul 1 and target radius 1 give a reach of 3.6 m.
            float reach = 2.6f * scaleMul + target.radius;
            // A leap needs the cooldown over, a gap of 7.5 to 30 m, a 4% chance per fixed step,
            // ground near the landing spot just short of the target, and under 14 m of height
            // change.
            if (Time.time >= leapReadyAt && d > 7.5f && d < 30f && Random.value < 0.04f
                && Combat.TryGround(target.footPosition - flat.normalized * reach + Vector3.up * 2f, 8f, out Vector3 land)
                && Mathf.Abs(land.y - pos.y) < 14f)
            {
                leapFrom = pos;
                leapTo = land;
                leapUntil = Time.time + LeapTime;
                leapReadyAt = Time.time + 2.5f;
                Plugin.Log.LogInfo("PAIN_PATHS dog leap d=" + d.ToString("0") + " dy=" + (land.y - pos.y).ToString("0.0"));
                return;
            }
            if (DogSmooth) DogSteer(flat, d, reach);
            else
            {
                if (d > reach)
                {
                    Vector3 want = flat.normalized * Mathf.Min(13f, d * 3f);
                    dogVel = Vector3.MoveTowards(dogVel, want, 60f * Time.fixedDeltaTime);
                    DogGround(pos + dogVel * Time.fixedDeltaTime + Separation() * Time.fixedDeltaTime);
                }
                else
                {
                    dogVel = Vector3.zero;
                    Vector3 sep = Separation();
                    if (sep.sqrMagnitude > 0.01f) DogGround(pos + sep * Time.fixedDeltaTime);
                }
                Face(target.corePosition);
            }
            if (d <= reach + 0.5f && age >= biteReady)
            {
                biteReady = age + 0.75f;
                bites++;
                EffectManager.SpawnEffect(PathActors.BiteFx, new EffectData { origin = target.corePosition, start = base.transform.position, rootObject = base.gameObject }, true);
                CharacterBody tb = target;
                CharacterBody o = owner;
                PathActor self = this;
                Delay.Run(0.22f, () =>
                {
                    // The delayed bite re-checks owner, target and dog, so nothing lands if any is
                    // gone or the target already died.
                    if (!o || !tb || !tb.healthComponent || !tb.healthComponent.alive || !self) return;
                    Combat.Source = "R.animal.bite";
                    Combat.Deal(o, tb.mainHurtBox, tb.corePosition, Tuning.DogBiteDamage.Value, 1f, o.RollCrit(), Vector3.zero,
                        DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Special);
                    if (tb.healthComponent.alive)
                        PainGravity.Repel(o, tb, (Aim.Flat(tb.corePosition - self.transform.position) + Vector3.up * 0.5f).normalized * 18f,
                            1f, 1f, DamageSource.Special, "R.animal.bite", false);
                });
                // Every third bite may add a pup 3 m to the right, at 0.8 of this dog's scale but
                // no less than 0.6, living for what remains or at least 3 s, while the generation
                // is below 2 and the family has fewer than three dogs.
                if (bites % 3 == 0 && splitDepth < 2 && CountFamily() < 3)
                {
                    Vector3 at = base.transform.position + base.transform.right * 3f;
                    PathActor pup = PathActors.Spawn(ActorKind.Dog, owner, Combat.Ground(at + Vector3.up * 3f, 20f), base.transform.forward, null,
                        Mathf.Max(0.6f, scaleMul * 0.8f), false);
                    pup.parentDog = this;
                    pup.duration = Mathf.Max(3f, duration - age);
                    Fx.Emit(PathActors.PoofFx, at + Vector3.up * 2f, 2.6f, at, 2f, null);
                    Plugin.Log.LogInfo("PAIN_PATHS dog splits (bites=" + bites + ") family=" + CountFamily());
                }
            }
        }

        /// <summary>
        /// Turn rate is capped three ways: DogYawMax; the rate that can still brake to zero at
        /// DogYawAcc, sqrt(2·a·err); and DogYawLin per degree. Example: 30° off gives min(540,
        /// 379, 300) = 300°/s.
        /// </summary>
        void DogFace(Vector3 at)
        {
            float dt = Time.fixedDeltaTime;
            Vector3 to = at - base.transform.position;
            to.y = 0f;
            Vector3 fwd = base.transform.forward;
            fwd.y = 0f;
            float yaw = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            float err = to.sqrMagnitude < 0.0001f ? 0f : Mathf.DeltaAngle(yaw, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            float abs = Mathf.Abs(err);
            float want = Mathf.Sign(err) * Mathf.Min(DogYawMax, Mathf.Sqrt(2f * DogYawAcc * abs), DogYawLin * abs);
            // The turn rate itself ramps at DogYawAcc per second toward the capped rate.
            dogYawRate = Mathf.MoveTowards(dogYawRate, want, DogYawAcc * dt);
            float step = dogYawRate * dt;
            // Clamps the step so a fast turn cannot overshoot the target direction.
            if (err != 0f && Mathf.Sign(step) == Mathf.Sign(err) && Mathf.Abs(step) > abs) step = err;
            base.transform.rotation = Quaternion.Euler(0f, yaw + step, 0f);
        }

        /// <summary>
        /// DogSteerMode picks the mode: 3 is the straight chase with DogFace turning, 2 is handled
        /// below, and any other value goes to DogSteerAlongFacing.
        /// </summary>
        void DogSteer(Vector3 flat, float d, float reach)
        {
            if (DogSteerMode == 3)
            {
                Vector3 pos = base.transform.position;
                if (d > reach)
                {
                    Vector3 want = flat.normalized * Mathf.Min(13f, d * 3f);
                    dogVel = Vector3.MoveTowards(dogVel, want, 60f * Time.fixedDeltaTime);
                    DogGround(pos + dogVel * Time.fixedDeltaTime + Separation() * Time.fixedDeltaTime);
                }
                else
                {
                    dogVel = Vector3.zero;
                    Vector3 sep = Separation();
                    if (sep.sqrMagnitude > 0.01f) DogGround(pos + sep * Time.fixedDeltaTime);
                }
                DogFace(target.corePosition);
                return;
            }
            if (DogSteerMode != 2)
            {
                DogSteerAlongFacing(flat, d, reach);
                return;
            }
            float dt = Time.fixedDeltaTime;
            Vector3 p = base.transform.position;
            float gap = d - reach;
            // Mode 2 chase: speed is the smaller of 13 and three times the distance, eased near
            // reach; inside reach velocity decays at DogSettle and any part heading toward the
            // target is removed, so it only drifts from separation.
            if (d > reach)
            {
                float speed = Mathf.Min(13f, d * 3f);
                // Slows over the last DogEaseIn metres. With a gap of 0.6 and full speed 13,
                // speed is 8.5.
                if (gap < DogEaseIn) speed = Mathf.Min(speed, Mathf.Lerp(DogEaseMin, speed, gap / DogEaseIn));
                dogVel = Vector3.MoveTowards(dogVel, flat.normalized * speed, 60f * dt);
                DogGround(p + dogVel * dt + Separation() * dt);
            }
            else
            {
                dogVel = Vector3.MoveTowards(dogVel, Vector3.zero, DogSettle * dt);
                if (Vector3.Dot(dogVel, flat) > 0f)
                    dogVel -= flat.normalized * Vector3.Dot(dogVel, flat.normalized);
                Vector3 move = dogVel + Separation();
                if (move.sqrMagnitude > 0.01f) DogGround(p + move * dt);
            }
            Vector3 fwd = Aim.Flat(base.transform.forward);
            Vector3 toward = flat.normalized;
            float sp = new Vector3(dogVel.x, 0f, dogVel.z).magnitude;
            // Above 2 m/s the facing leans toward the velocity, up to 60% at 8 m/s. Example: 5 m/s
            // gives a 30% blend.
            Vector3 face = sp > 2f ? Vector3.Slerp(toward, dogVel.normalized, Mathf.Clamp01((sp - 2f) / 6f) * 0.6f) : toward;
            float cur = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            float goal = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
            base.transform.rotation = Quaternion.Euler(0f, Mathf.SmoothDampAngle(cur, goal, ref dogYawVel, DogFaceTime, DogFaceMax, dt), 0f);
        }

        /// <summary>
        /// Moves along its own facing. The turn rate limit falls from DogTurnSlow at rest to
        /// DogTurnRun at full speed.
        /// </summary>
        void DogSteerAlongFacing(Vector3 flat, float d, float reach)
        {
            float dt = Time.fixedDeltaTime;
            Vector3 p = base.transform.position;
            Vector3 fwd = Aim.Flat(base.transform.forward);
            if (fwd.sqrMagnitude < 0.01f) fwd = flat.normalized;
            float goal = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            float cur = Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg;
            float off = Mathf.Abs(Mathf.DeltaAngle(cur, goal));
            float turnMax = Mathf.Lerp(DogTurnSlow, DogTurnRun, Mathf.Clamp01(dogSpeed / DogMaxSpeed));
            float yaw = Mathf.SmoothDampAngle(cur, goal, ref dogYawVel, DogTurnTime, turnMax, dt);
            base.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            float gap = d - reach;
            // Wanted speed is 1.5 m/s plus DogApproach per metre of gap, capped at DogMaxSpeed, and
            // zero inside reach.
            float want = gap > 0f ? Mathf.Min(DogMaxSpeed, gap * DogApproach + 1.5f) : 0f;
            // Cut down when the target is well off the facing: the cut starts at 50° and reaches
            // DogBehindSlow at 140°. Example: 95° off gives 0.675x.
            want *= Mathf.Lerp(1f, DogBehindSlow, Mathf.Clamp01((off - 50f) / 90f));
            // Accelerates at 55% of DogAccel from rest and at full rate from 4 m/s; brakes at
            // DogBrake.
            float rate = want > dogSpeed ? DogAccel * Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(dogSpeed / 4f)) : DogBrake;
            dogSpeed = Mathf.MoveTowards(dogSpeed, want, rate * dt);
            // Inside reach the speed is capped at six times the gap plus 1.2. Example: gap -0.5
            // gives 4.2 m/s; a gap of -1.2 or less stops it.
            if (gap <= 0f) dogSpeed = Mathf.Min(dogSpeed, Mathf.Max(0f, (gap + 1.2f) * 6f));
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            dogVel = dir * dogSpeed;
            Vector3 sep = Separation();
            Vector3 np = p + dogVel * dt + sep * dt;
            if (dogSpeed > 0.05f || sep.sqrMagnitude > 0.01f) DogGround(np);
        }

        /// <summary>
        /// Moves along a straight line from start to landing with a sine arc. Example: leaping 5 m
        /// upward peaks 4.5 + 2 = 6.5 m above the line at the midpoint.
        /// </summary>
        void DogLeap()
        {
            float k = Mathf.Clamp01(1f - (leapUntil - Time.time) / LeapTime);
            Vector3 p = Vector3.Lerp(leapFrom, leapTo, k);
            p.y += Mathf.Sin(k * Mathf.PI) * (LeapArc + Mathf.Max(0f, leapTo.y - leapFrom.y) * 0.4f);
            base.transform.position = p;
            if (target) Face(target.corePosition);
            if (k >= 1f)
            {
                leapUntil = -1f;
                DogGround(leapTo);
                Fx.Emit(Fx.SlamImpact, base.transform.position, 3f * scaleMul, base.transform.position, 0f, null);
            }
        }

        /// <summary>
        /// Snaps to ground found within 6 m below a point 2.5 m above the target spot; otherwise
        /// falls with 25 m/s² up to 40 m/s and lands once ground is within that step plus 1.5 m.
        /// </summary>
        void DogGround(Vector3 np)
        {
            if (Combat.TryGround(np + Vector3.up * 2.5f, 6f, out Vector3 g))
            {
                np.y = g.y;
                fallV = 0f;
            }
            else
            {
                fallV = Mathf.Min(fallV + 25f * Time.fixedDeltaTime, 40f);
                np.y = base.transform.position.y - fallV * Time.fixedDeltaTime;
                if (Combat.TryGround(np + Vector3.up * 1.5f, fallV * Time.fixedDeltaTime + 1.5f, out Vector3 g2))
                {
                    np.y = g2.y;
                    fallV = 0f;
                }
            }
            base.transform.position = np;
        }

        // Pushes dogs apart.
        Vector3 Separation()
        {
            Vector3 push = Vector3.zero;
            foreach (PathActor p in PathActors.Live)
            {
                if (!p || p == this || p.Kind != ActorKind.Dog) continue;
                Vector3 d = base.transform.position - p.transform.position;
                d.y = 0f;
                float m = d.magnitude;
                float min = 3.2f * Mathf.Max(scaleMul, p.scaleMul);
                if (m < min) push += (m > 0.05f ? d / m : base.transform.right) * (min - m) * 4f;
            }
            return push;
        }

        // Nearest grounded enemy, preferring one no other dog is on.
        CharacterBody PickDogTarget()
        {
            CharacterBody best = null;
            float bs = float.MaxValue;
            Vector3 pos = base.transform.position;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!Combat.TargetBody(b, owner)) continue;
                float d = Vector3.Distance(b.footPosition, pos);
                if (d > 45f) continue;
                if (!(b.characterMotor && b.characterMotor.isGrounded) && PainFlight.AltitudeAboveTerrain(b.footPosition, 40f) > 6f) continue;
                int shared = 0;
                foreach (PathActor p in PathActors.Live)
                    if (p && p != this && p.Kind == ActorKind.Dog && p.target == b) shared++;
                float s = d + shared * 1000f;
                if (s < bs) { bs = s; best = b; }
            }
            if (best) Plugin.Log.LogInfo("PAIN_PATHS dog target " + PainGravity.Name(best) + " shared=" + (bs >= 1000f));
            return best;
        }

        /// <summary>
        /// Walks parentDog links up to the first dog of the line.
        /// </summary>
        PathActor Root { get { return parentDog ? parentDog.Root : this; } }

        /// <summary>
        /// Counts live dogs, this one included, that share the same first dog.
        /// </summary>
        int CountFamily()
        {
            int n = 0;
            PathActor root = Root;
            foreach (PathActor p in PathActors.Live)
                if (p && p.Kind == ActorKind.Dog && p.Root == root) n++;
            return n;
        }

        /// <summary>
        /// Size factor set by the spawner; it scales the rig and most local offsets, reach and
        /// separation.
        /// </summary>
        public float scaleMul = 1f;
        /// <summary>
        /// Time.time at which the withdrawal ends; -1 until Withdraw runs.
        /// </summary>
        float withdrawAt = -1f;
        /// <summary>
        /// Segment sampled last frame; -1 forces the next sample to count as new.
        /// </summary>
        int segIndex = -1;
        /// <summary>
        /// Tongue ribbons attached to this king; DrawRibbons draws them at MouthNow and drops
        /// destroyed ones.
        /// </summary>
        public readonly List<TongueFxC> Ribbons = new List<TongueFxC>();
        /// <summary>
        /// Parallel lists of parent and child tongue bones filled by ChainFind and read by
        /// ChainPoint.
        /// </summary>
        readonly List<Transform> chainA = new List<Transform>(), chainB = new List<Transform>();
        /// <summary>
        /// Ordered clip chain and a per-frame snapshot of its positions, used by TongueClip.
        /// </summary>
        readonly List<Transform> chainO = new List<Transform>();
        readonly List<Vector3> chainW = new List<Vector3>();
        Vector3 kingBaseL = new Vector3(0, 0, -6.5f);
        Quaternion kingTilt = Quaternion.identity;
        /// <summary>
        /// Starts well in the past so no kick plays before the first shot.
        /// </summary>
        float lastFire = -9f;
        readonly Dictionary<string, int> dogIdx = new Dictionary<string, int>();
        Quaternion dogViewRot = Quaternion.identity;
        /// <summary>
        /// Bodies whose pull this Asura has already taken; each is taken at most once per actor.
        /// </summary>
        private readonly HashSet<CharacterBody> intercepted = new HashSet<CharacterBody>();
        /// <summary>
        /// Bodies caught by the tongue, at most three, kept for the ticks and the chomp.
        /// </summary>
        readonly List<CharacterBody> held = new List<CharacterBody>();
        /// <summary>
        /// Instance ids of projectiles already logged as outside the bubble.
        /// </summary>
        readonly HashSet<int> seenOut = new HashSet<int>();
        /// <summary>
        /// Starts well in the past so the bubble shows no pulse until PretaPulse marks it.
        /// </summary>
        float pulseAt = -99f;
        /// <summary>
        /// Human starts in the run phase; HumanTick clears it on arrival or at age 2.6.
        /// </summary>
        bool running = true;

        /// <summary>
        /// Scale of the king and tongue rigs, also used for every mouth and tongue distance.
        /// </summary>
        public static float EnmaScale = 2.3f;
        public static bool RibbonsAtLips = true, TongueRig = true, TongueTrace = false;
        public static float MouthInset = 0f;
        public static float KingYawSweep = 0f;     // deterministic yaw sweep for testing the aim path
        public static float KingSweepRate = 2.4f;
        /// <summary>
        /// Matches bone names ending in " hand" followed by digits.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex HandBone =
            new System.Text.RegularExpressions.Regex(@" hand\d+$");
        public static float AnchorIn = 0.15f, AnchorOut = 0.9f;
        public static bool ClipTongue = true;
        public static float TipHideIn = -0.10f, TipHideOut = 0.45f;
        static int traceFrame = -1;
        public static float KingTurn = 140f;
        public static float KingMaxTilt = 22f;
        /// <summary>
        /// Launcher points in the actor's local space, scaled by scaleMul: a lower front pair at
        /// height 1.45 and an upper pair at 2.15, split by Fired's 1.9 threshold.
        /// </summary>
        public static readonly Vector3[] AsuraLaunchers = {
            new Vector3(0.45f, 1.45f, 1f), new Vector3(-0.45f, 1.45f, 1f),
            new Vector3(0.95f, 2.15f, 0.55f), new Vector3(-0.95f, 2.15f, 0.55f) };
        public static float NarakaClose = 1.1f;
        public static float BiteLen = 0.5f;
        /// <summary>
        /// Bone name suffixes posed by DogVisual; each name's length offsets its sway phase.
        /// </summary>
        static readonly string[] DogHeads = { "head", "headr", "headl" };
        static readonly string[] DogJaws = { "joe", "joer", "joel" };
        public static float DogCamClear = 2.5f;
        public static float BubbleR0 = 3.5f;
        public static float TauntRadius = 40f;           // enemy pulls
        public static float TauntEvery = 1f;
        public static float PulseScale = 0.045f;                  // size bump on impact
        public static float PulseRim = 0.16f;                     // rim flare on impact
        public static float HumanRunSpeed = 13f;
        /// <summary>
        /// Only read when DogSmooth is true, which also selects the no-target coasting branches.
        /// </summary>
        public static int DogSteerMode = 2;
        public static float DogFaceTime = 0.07f;
        public static float DogFaceMax = 720f;
        public static float DogEaseIn = 1.2f;
        public static float DogEaseMin = 4f;
        public static float DogSettle = 110f;
        public static float DogYawAcc = 2400f;
        public static float DogYawMax = 540f;
        public static float DogYawLin = 10f;
        /// <summary>
        /// False keeps the direct chase in DogTick, with Face turning the dog; true routes steering
        /// through DogSteer.
        /// </summary>
        public static bool DogSmooth = false;
        public static float DogTurnRun = 300f;
        public static float DogTurnSlow = 560f;
        public static float DogTurnTime = 0.1f;
        public static float DogAccel = 34f;
        public static float DogBrake = 42f;
        public static float DogMaxSpeed = 13f;
        public static float DogApproach = 2.4f;
        public static float DogBehindSlow = 0.35f;
        public static float LeapTime = 0.7f;
        public static float LeapArc = 4.5f;
    }
}
