/*
 * Two paths share this component. For a body this client controls, a PreMove hook calls Drive on
 * every move step; Drive runs Decide once per fixed-time stamp to attach, keep or drop the wall,
 * then overwrites the motor's velocity. For a remote body, FixedUpdate infers wall contact from
 * the observed velocity and sphere casts, with hysteresis, and the View* properties return either
 * the inferred state or the local one. OwnsJump goes through the same Decide to report whether
 * this step's jump belongs to the wall run. Detach, DetachForTeleport and OnDisable end a run and
 * arm timers that block reattaching at once.
 */
using KinematicCharacterController;
using RoR2;
using UnityEngine;

namespace PainMod
{
    // Wall running: while airborne with the jump key held against a wall, the body travels along
    // its surface; the last touch is remembered briefly so a grazing cast still reads as contact.
    public sealed class WallRun : MonoBehaviour
    {
        /// <summary>
        /// Cached by ViewRemote on first lookup.
        /// </summary>
        PainRemoteMotion rm;
        bool vRun;
        float vSince, vLost;
        Vector3 vNormal = Vector3.forward;
        Vector3 vTravel = Vector3.up;
        /// <summary>
        /// ay is the smoothed vertical acceleration of the remote body and prevVy its previous
        /// vertical speed.
        /// </summary>
        float vSpeed, prevVy, ay;
        Vector3 vContact;
        string vSurface;
        public bool ViewRunning { get { return ViewRemote ? vRun : Running; } }
        public bool ViewStanding { get { return ViewRemote ? vRun && vSpeed < 1.2f : Standing; } }
        public Vector3 ViewNormal { get { return ViewRemote ? vNormal : wallNormal; } }
        public Vector3 ViewTravel { get { return ViewRemote ? vTravel : TravelDirection; } }
        public Vector3 ViewContact { get { return ViewRemote ? vContact : ContactPoint; } }
        public string ViewSurface { get { return ViewRemote ? (vRun ? vSurface : null) : SurfaceName; } }
        // Peer pose: no attach decision runs for a remote body, so its wall contact is derived
        // from its motion. Hysteretic debounce: the sphere cast grazes rotating colliders for a
        // frame or two.
        void FixedUpdate()
        {
            // Resetting the flags and timers means a body that becomes remote starts detached and
            // has to earn contact again.
            if (!body || !ViewRemote) { vRun = false; vSince = vLost = 0f; return; }
            DeriveWall();
        }
        void DeriveWall()
        {
            float dt = Time.fixedDeltaTime;
            var v = rm.Velocity;
            // The smoothing factor is 1 - exp(-12 dt). At dt 0.02 that is about 0.21, so ay moves
            // roughly a fifth of the way to the new sample each step.
            ay = Mathf.Lerp(ay, (v.y - prevVy) / dt, 1f - Mathf.Exp(-dt * 12f));
            prevVy = v.y;
            bool near = false; RaycastHit hit = default;
            // not grounded & not plunging; a fresh contact also needs steady air away from a jump
            bool plunge = v.y < -3f || (ay < -20f && v.y < -0.5f);
            // Calm vertical acceleration and more than 0.3 s since the last jump are needed only
            // to start a run; a body already running keeps scanning without them.
            bool clear = ay > -12f && ay < 12f && Time.time - rm.LastJumpAt > 0.3f;
            if (!rm.Grounded && !plunge && (vRun || clear))
            {
                var track0 = Vector3.ProjectOnPlane(v, Vector3.up);
                var fwd0 = body.characterDirection ? body.characterDirection.forward : transform.forward;
                // The first cast goes into the last wall while running; otherwise it follows
                // horizontal velocity when that exceeds 0.2 per second, else the facing. The
                // second cast uses the facing, and the third goes into the wall only while
                // running.
                var dirs = new[] { vRun ? -vNormal : (track0.sqrMagnitude > 0.04f ? track0.normalized : fwd0), fwd0, -vNormal };
                float best = float.MaxValue;
                for (int i = 0; i < 3; i++)
                {
                    if (dirs[i].sqrMagnitude < 0.5f || (i == 2 && !vRun)) continue;
                    // A hit counts only within 1.25, with a normal whose y lies in [-0.65, 0.7],
                    // which leaves out floors and flat ceilings. The nearest qualifying hit wins.
                    if (Physics.SphereCast(body.corePosition, 0.22f, dirs[i].normalized, out var h, 1.25f,
                        LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && h.normal.y >= -0.65f && h.normal.y <= 0.7f && h.distance < best)
                    { best = h.distance; hit = h; near = true; }
                }
            }
            if (near)
            {
                vSince += dt; vLost = 0f;
                // While running, the normal eases toward the hit by 1 - exp(-20 dt), about 0.33 at
                // dt 0.02. A fresh contact snaps to the hit normal instead.
                vNormal = vRun ? Vector3.Slerp(vNormal, hit.normal, 1f - Mathf.Exp(-dt * 20f)).normalized : hit.normal;
                vContact = hit.point;
                vSurface = hit.collider ? hit.collider.name : null;
            }
            else { vLost += dt; vSince = 0f; }
            // Hysteresis: a run starts after 0.08 s of continuous contact (4 steps at 0.02 s) and
            // ends after 0.1 s without contact (5 steps).
            if (!vRun && vSince >= 0.08f) vRun = true;
            if (vRun && vLost >= 0.1f) vRun = false;
            if (vRun)
            {
                var track = Vector3.ProjectOnPlane(v, vNormal);
                vSpeed = track.magnitude;
                // Travel follows the velocity within the wall plane when it exceeds 0.6; otherwise
                // it uses the wall's up direction, and world up if that projection degenerates.
                vTravel = vSpeed > 0.6f ? track.normalized : Vector3.ProjectOnPlane(Vector3.up, vNormal).normalized;
                if (vTravel.sqrMagnitude < 0.1f) vTravel = Vector3.up;
            }
        }

        public string SurfaceName { get; private set; }
        /// <summary>
        /// Measured in fixed time since the last contact accepted by Decide.
        /// </summary>
        public float ContactAge { get { return Time.fixedTime - lastContact; } }
        public bool Running { get; private set; }
        /// <summary>
        /// Retries the lookup while none is cached, and is false when no remote-motion component is
        /// found.
        /// </summary>
        bool ViewRemote { get { return (rm ? rm : (rm = PainRemoteMotion.For(body))) && rm.Remote; } }

        public Vector3 Normal { get { return wallNormal; } }
        public bool Standing { get { return Running && travelInput < 0.1f; } }
        public Vector3 TravelDirection { get; private set; } = Vector3.up;
        public Vector3 ContactPoint { get; private set; }
        public static float MinimumTravelAngle { get { return Tuning.WallMinimumAngle.Value; } }

        /// <summary>
        /// Local running also collides with the hull-only layer, while remote inference casts
        /// against world geometry only.
        /// </summary>
        static int WallMask { get { return LayerIndex.world.mask | LayerIndex.collideWithCharacterHullOnly.mask; } }
        /// <summary>
        /// Splits the move input into x, to the right of the horizontal aim, and y, along it.
        /// Moving straight where the camera looks gives (0, 1). When the aim is nearly vertical,
        /// the character's facing is used instead.
        /// </summary>
        Vector2 MoveAxes()
        {
            Vector3 fwd = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up);
            if (fwd.sqrMagnitude < 1e-3f) fwd = body.characterDirection.forward;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            return new Vector2(
                Vector3.Dot(input.moveVector, side),
                Vector3.Dot(input.moveVector, fwd));
        }
        /// <summary>
        /// Maps the stick onto the wall, with y along the surface's up and x across it, and returns
        /// false to refuse travel. While running, the previous surface up is rotated by the change
        /// in normal, so "up" stays continuous as the wall curves.
        /// </summary>
        bool SetTravel(Vector3 normal, Vector2 axes)
        {
            Vector3 up = Running
                ? Vector3.ProjectOnPlane(Quaternion.FromToRotation(wallNormal, normal) * surfaceUp, normal).normalized
                : Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
            if (up.sqrMagnitude < 0.1f) return false;
            Vector3 side = Vector3.Cross(normal, up).normalized;
            // On attach, the side axis is flipped if needed so that stick-right matches the
            // camera's right.
            if (!Running && Vector3.Dot(side, Vector3.Cross(Vector3.up, input.aimDirection)) < 0f) side = -side;
            Vector3 requested = up * axes.y + side * axes.x;
            travelInput = Mathf.Clamp01(requested.magnitude);
            // With under 0.1 input, attaching is refused. A running body stands still, with its
            // old direction reprojected onto the new plane.
            if (travelInput < 0.1f)
            {
                if (!Running) return false;
                surfaceUp = up;
                TravelDirection = Vector3.ProjectOnPlane(TravelDirection, normal).normalized;
                if (TravelDirection.sqrMagnitude < 0.1f) TravelDirection = up;
                return true;
            }
            // Do not enter travel below the minimum travel angle on a near-vertical face.
            if (Mathf.Abs(normal.y) < 0.3f && Vector3.Dot(up, Vector3.up) > 0.7f
                && Mathf.Asin(Mathf.Clamp(axes.y / Mathf.Max(0.01f, axes.magnitude), -1f, 1f)) * Mathf.Rad2Deg < MinimumTravelAngle) return false;
            surfaceUp = up;
            TravelDirection = requested.normalized;
            return true;
        }
        public static void Install()
        {
            // Running after the original PreMove lets the wall velocity override it, and only on
            // the instance with effective authority.
            On.RoR2.CharacterMotor.PreMove += (orig, motor, deltaTime) =>
            {
                orig(motor, deltaTime);
                var run = motor.GetComponent<WallRun>();
                if (run && motor.hasEffectiveAuthority) run.Drive(deltaTime);
            };
        }
        void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
        }
        /// <summary>
        /// When not running, a single cast goes along the horizontal move input, out to 1.05, and
        /// accepts normals with |y| &lt; 0.55. While running, five casts start just off the wall
        /// and reach out to 1.35: straight in, in from 0.5 ahead, and in leaning forward, back and
        /// up. Each hit must stay within about 63 degrees of the current normal, and the lowest
        /// score wins.
        /// </summary>
        bool Wall(out RaycastHit hit)
        {
            hit = default;
            if (!Running)
            {
                Vector3 requested = Vector3.ProjectOnPlane(input.moveVector, Vector3.up).normalized;
                return requested.sqrMagnitude > 0.5f
                    && Physics.SphereCast(body.corePosition, 0.22f, requested, out hit, 1.05f, WallMask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.normal.y) < 0.55f;
            }

            float best = float.MaxValue; bool found = false;
            for (int i = 0; i < 5; i++)
            {
                Vector3 origin = body.corePosition + wallNormal * 0.12f + (i == 1 ? TravelDirection * 0.5f : Vector3.zero);
                Vector3 inward = -wallNormal;
                Vector3 lead = i == 2 ? TravelDirection * 0.6f
                    : i == 3 ? -TravelDirection * 0.45f
                    : i == 4 ? surfaceUp * 0.35f : Vector3.zero;
                Vector3 dir = (inward + lead).normalized;
                RaycastHit candidate;
                if (!Physics.SphereCast(origin, 0.22f, dir, out candidate, 1.35f,
                    WallMask, QueryTriggerInteraction.Ignore)
                    || candidate.normal.y < -0.65f || candidate.normal.y > 0.7f
                    || Vector3.Dot(candidate.normal, wallNormal) < 0.45f) continue;
                // Closeness is traded against turning: a hit at 0.5 with dot 0.9 scores 0.535 and
                // beats one at 0.52 with dot 0.8, which scores 0.59.
                float score = candidate.distance + (1f - Vector3.Dot(candidate.normal, wallNormal)) * 0.35f;
                if (score < best) { best = score; hit = candidate; found = true; }
            }
            return found;
        }

        EntityStateMachine bodyMachine, weaponMachine;
        /// <summary>
        /// A missing machine never counts as busy; lookups are retried while the machine is null.
        /// </summary>
        bool Busy()
        {
            if (!bodyMachine) bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");
            if (!weaponMachine) weaponMachine = EntityStateMachine.FindByCustomName(gameObject, "Weapon");
            return (bodyMachine && bodyMachine.state != null && !(bodyMachine.state is PainMain))
                || (weaponMachine && weaponMachine.state != null && !(weaponMachine.state is EntityStates.Idle));
        }

        void Decide()
        {
            // Runs at most once per fixed-time stamp, so whichever of Drive or OwnsJump calls
            // first does the work.
            if (decisionAt == Time.fixedTime) return;
            decisionAt = Time.fixedTime;
            consumeJumpThisFrame = false;
            if (!body || !motor || !input || !body.healthComponent || !body.healthComponent.alive)
            { Detach(false); return; }
            // Being busy or flying ends the run, and the jump key must be released before the body
            // can attach again.
            if (Busy() || PainFlight.Flying(body))
            { if (Running) { Detach(false); waitForRelease = true; } return; }
            if (!input.jump.down)
            {
                waitForRelease = false;
                if (Running) Detach(false);
                return;
            }
            if (waitForRelease || Time.fixedTime < detachUntil) return;
            Vector2 axes = MoveAxes();
            // Pulling nearly straight back on the stick while running kicks off the wall and takes
            // the jump.
            if (Running && axes.y < -0.65f && Mathf.Abs(axes.x) < 0.35f)
            {
                Detach(true);
                consumeJumpThisFrame = true;
                return;
            }
            if (!Wall(out RaycastHit hit))
            {
                // Contact may be missing for up to 0.12 s before the run ends. When a climbing run
                // ends, the body gets 4 upward plus up to 7 toward where the wall was, which
                // carries it over the edge.
                if (Running && Time.fixedTime - lastContact > 0.12f)
                {
                    bool climbing = Vector3.Dot(TravelDirection, Vector3.up) > 0.2f;
                    Vector3 step = -wallNormal;
                    Detach(false);
                    if (climbing) motor.velocity = Vector3.up * 4f + step * Mathf.Min(body.moveSpeed, 7f);
                    consumeJumpThisFrame = true;
                    waitForRelease = true;
                    Combat.Trace?.Invoke("WALL_CREST climbing=" + climbing);
                }
                return;
            }
            // Attaching requires moving into the wall: the move input must point at least 0.35
            // against the hit normal.
            if (!Running && Vector3.Dot(input.moveVector, -hit.normal) < 0.35f) return;
            // A turn sharper than about 63 degrees ends the run instead of following the new face.
            if (Running && Vector3.Dot(wallNormal, hit.normal) < 0.45f)
            { Detach(false); waitForRelease = true; return; }
            Vector3 nextNormal = Running
                ? Vector3.Slerp(wallNormal, hit.normal, 1f - Mathf.Exp(-Time.fixedDeltaTime * 20f)).normalized
                : hit.normal;
            if (!SetTravel(nextNormal, axes)) { Detach(false); waitForRelease = true; consumeJumpThisFrame = true; return; }
            if (!Running)
            {
                // Ungrounding briefly stops the motor from snapping back to the floor on the
                // attach step.
                motor.Motor.ForceUnground(0.1f);
                Attached++;
                Combat.Trace?.Invoke("WALL_ATTACH surface=" + hit.collider.name + " normal=" + hit.normal);
            }
            wallNormal = nextNormal;
            ContactPoint = hit.point;
            SurfaceName = hit.collider.name;
            lastContact = Time.fixedTime;
            Running = true;
            // Every running step claims the jump, so the held key does not also jump.
            consumeJumpThisFrame = true;
        }
        public bool OwnsJump()
        {
            if (!motor || !motor.hasEffectiveAuthority) return false;
            Decide();
            return Running || consumeJumpThisFrame;
        }
        /// <summary>
        /// Speed is WallSpeed scaled by moveSpeed/7 and by stick deflection: moveSpeed 10.5 at full
        /// input gives 1.5 times WallSpeed. The constant 1.8 into the wall keeps contact.
        /// </summary>
        void Drive(float deltaTime)
        {
            Decide();
            if (!Running) return;
            float speed = Tuning.WallSpeed.Value * Mathf.Max(0f, body.moveSpeed / 7f) * travelInput;
            motor.velocity = TravelDirection * speed - wallNormal * 1.8f;
            motor.lastVelocity = motor.velocity;
        }

        // Teleports share the detach path: the release wait stops a still-held key from
        // re-attaching the body to the face it is being lifted off.
        public void DetachForTeleport()
        {
            Detach(false);
            waitForRelease = true;
            detachUntil = Time.fixedTime + 0.30f;
            // Clearing the stamp forces the next Decide in this same fixed step to run again.
            decisionAt = -1f;
        }
        /// <summary>
        /// Does nothing unless running, and blocks reattaching for 0.28 s. With push, the body is
        /// launched off the wall at no less than 7, plus up to 11 upward (60% of jump power).
        /// </summary>
        public void Detach(bool push)
        {
            if (!Running) return;
            Running = false;
            detachUntil = Time.fixedTime + 0.28f;
            if (push && motor)
            {
                motor.Motor.ForceUnground(0.1f);
                motor.velocity = wallNormal * Mathf.Max(7f, body.moveSpeed) + Vector3.up * Mathf.Min(11f, body.jumpPower * 0.6f);
                motor.lastVelocity = motor.velocity;
                waitForRelease = true;
            }
            Combat.Trace?.Invoke("WALL_DETACH push=" + push);
        }
        void OnDisable() { Detach(false); }
        /// <summary>
        /// Starting the stamp at -1 guarantees the first Decide runs, and travelInput starts at
        /// full deflection.
        /// </summary>
        float decisionAt = -1f, travelInput = 1f;
        RoR2.CharacterBody body;
        CharacterMotor motor;
        InputBankTest input;
        Vector3 wallNormal;
        Vector3 surfaceUp;
        float detachUntil;
        float lastContact;
        bool waitForRelease;
        bool consumeJumpThisFrame;
        /// <summary>
        /// Incremented once per fresh attach.
        /// </summary>
        public int Attached;
    }
}
