// Stand-in for the game's character motors (RoR2.CharacterMotor, RoR2.RigidbodyMotor) and the
// KinematicCharacterController library's KinematicCharacterMotor that moves them. A plain
// stand-in written for this project: each fixed step the motor's PreMove (through the
// On.RoR2.CharacterMotor.PreMove chain) turns moveDirection into velocity with gravity, then the
// kinematic motor moves the capsule, sliding on world colliders and finding the ground.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool FoundAnyGround, IsStableOnGround;
        public Vector3 GroundNormal, GroundPoint;
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public float CapsuleRadius = 0.5f, CapsuleHeight = 1.8f;
        public float MaxStableSlopeAngle = 55f;
        public CharacterGroundingReport GroundingStatus, LastGroundingStatus;
        internal float ungroundUntil;
        /// <summary>
        /// A fixed mask of layer 11 alone is swept and probed here, while the library builds its
        /// collidable layers from the physics collision settings of the capsule's own layer.
        /// </summary>
        internal int collisionMask = 1 << 11;

        void Awake()
        {
            if (!Capsule) Capsule = GetComponent<CapsuleCollider>();
            if (Capsule) { CapsuleRadius = Capsule.radius; CapsuleHeight = Capsule.height; }
        }

        public void ForceUnground(float time = 0.1f)
        {
            ungroundUntil = Time.fixedTime + time;
            GroundingStatus = default(CharacterGroundingReport);
        }
        /// <summary>
        /// The bypassInterpolation argument is ignored and only the transform is moved, whereas the
        /// library's SetPosition also records the position as its transient position and, when the
        /// argument is true, as the starting point of interpolation.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) { transform.position = position; }

        float HalfHeight { get { return Mathf.Max(CapsuleHeight * 0.5f, CapsuleRadius); } }
        Vector3 Center { get { return transform.position + (Capsule ? Capsule.center : Vector3.zero); } }

        /// <summary>Moves by velocity * dt: slides along what it meets, then looks for ground below.
        /// Returns true on a collision; the velocity loses its part into the surfaces met.</summary>
        internal bool Move(ref Vector3 velocity, float dt, out bool landed)
        {
            landed = false;
            bool collided = false;
            bool wasGrounded = GroundingStatus.IsStableOnGround;
            Vector3 remaining = velocity * dt;
            float r = CapsuleRadius * 0.95f;
            for (int i = 0; i < 3 && remaining.sqrMagnitude > 1e-10f; i++)
            {
                float len = remaining.magnitude;
                Vector3 dir = remaining / len;
                if (!Cast(Center, r, dir, len, out RaycastHit hit))
                {
                    transform.position += remaining;
                    break;
                }
                // A floor met while moving down is left to the ground check.
                if (hit.normal.y > 0.7f && dir.y < 0f && Mathf.Abs(dir.y) > 0.7f) { transform.position += remaining; break; }
                float travel = Mathf.Max(0f, hit.distance - 0.02f);
                transform.position += dir * travel;
                remaining = dir * (len - travel);
                remaining -= hit.normal * Vector3.Dot(remaining, hit.normal);
                float into = Vector3.Dot(velocity, hit.normal);
                if (into < 0f) velocity -= hit.normal * into;
                collided = true;
            }

            LastGroundingStatus = GroundingStatus;
            GroundingStatus = default(CharacterGroundingReport);
            if (Time.fixedTime < ungroundUntil || velocity.y > 0.01f && !wasGrounded) return collided;
            float reach = HalfHeight + (wasGrounded ? 0.3f : 0.05f);
            if (Physics.Raycast(Center, Vector3.down, out RaycastHit ground, reach, collisionMask, QueryTriggerInteraction.Ignore)
                && Vector3.Angle(ground.normal, Vector3.up) <= MaxStableSlopeAngle)
            {
                if (velocity.y > 0.01f && wasGrounded && velocity.y > 1f) return collided;
                Vector3 p = transform.position;
                p.y += ground.point.y + HalfHeight - Center.y;
                transform.position = p;
                if (velocity.y < 0f) velocity.y = 0f;
                GroundingStatus = new CharacterGroundingReport
                {
                    FoundAnyGround = true, IsStableOnGround = true, GroundNormal = ground.normal, GroundPoint = ground.point
                };
                landed = !wasGrounded;
                collided |= landed;
            }
            return collided;
        }

        bool Cast(Vector3 origin, float radius, Vector3 dir, float distance, out RaycastHit nearest)
        {
            nearest = default(RaycastHit);
            bool found = false;
            var hits = new RaycastHit[32];
            int n = Physics.SphereCastNonAlloc(origin, radius, dir, hits, distance, collisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                if (hits[i].collider && hits[i].collider.transform.IsChildOf(transform)) continue;
                if (hits[i].distance <= 0f) continue;
                if (!found || hits[i].distance < nearest.distance) { nearest = hits[i]; found = true; }
            }
            return found;
        }
    }
}

namespace RoR2
{
    using KinematicCharacterController;

    [Serializable]
    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount, antiGravityNeutralizerCount, channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity()
        {
            return antiGravityNeutralizerCount > 0 || environmentalAntiGravityGranterCount <= 0 && channeledAntiGravityGranterCount <= 0;
        }
    }

    [Serializable]
    public struct CharacterFlightParameters
    {
        public int channeledFlightGranterCount;
        public bool CheckShouldUseFlight() { return channeledFlightGranterCount > 0; }
    }

    public class CharacterMotor : NetworkBehaviour
    {
        public Vector3 velocity, moveDirection;
        public float airControl = 0.25f, mass = 100f, gravityScale = 1f;
        public bool disableAirControlUntilCollision;
        public int jumpCount;
        public CharacterGravityParameters _gravityParameters;
        public CharacterFlightParameters _flightParameters;
        public KinematicCharacterMotor Motor;
        public CapsuleCollider capsuleCollider;
        public Vector3 lastVelocity;
        CharacterBody body;
        internal event Action onHitGround;

        public CharacterGravityParameters gravityParameters { get { return _gravityParameters; } set { _gravityParameters = value; } }
        public CharacterFlightParameters flightParameters { get { return _flightParameters; } set { _flightParameters = value; } }
        public bool useGravity { get { return _gravityParameters.CheckShouldUseGravity(); } }
        public bool isFlying { get { return _flightParameters.CheckShouldUseFlight(); } }
        public bool isGrounded { get { return Motor && Motor.GroundingStatus.IsStableOnGround; } }
        public bool hasEffectiveAuthority { get { return !body || body.hasEffectiveAuthority; } }
        public float walkSpeed { get { return body ? body.moveSpeed : 7f; } }
        public float acceleration { get { return body ? body.acceleration : 80f; } }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
            if (!Motor) Motor = GetComponent<KinematicCharacterMotor>();
            if (!capsuleCollider) capsuleCollider = GetComponent<CapsuleCollider>();
        }

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (!alwaysApply && isGrounded && force.y <= 0f) force *= 0.5f;
            velocity += force / Mathf.Max(1f, mass);
            if (velocity.y > 0.5f && Motor) Motor.ForceUnground();
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        public void PreMove(float deltaTime) { On.RoR2.CharacterMotor.CallPreMove(this, deltaTime, PreMoveCore); }

        void PreMoveCore(CharacterMotor self, float dt)
        {
            Vector3 target = moveDirection * walkSpeed;
            if (isFlying)
            {
                velocity = Vector3.MoveTowards(velocity, target, acceleration * dt);
                if (useGravity) velocity.y += Physics.gravity.y * gravityScale * dt;
                return;
            }
            float control = isGrounded ? 1f : disableAirControlUntilCollision ? 0f : airControl;
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            flat = Vector3.MoveTowards(flat, new Vector3(target.x, 0f, target.z), acceleration * control * dt);
            velocity.x = flat.x;
            velocity.z = flat.z;
            if (useGravity && !isGrounded) velocity.y += Physics.gravity.y * gravityScale * dt;
        }

        void FixedUpdate()
        {
            if (!Motor || !Motor.enabled) return;
            float dt = Time.fixedDeltaTime;
            PreMove(dt);
            lastVelocity = velocity;
            bool collided = Motor.Move(ref velocity, dt, out bool landed);
            if (collided) disableAirControlUntilCollision = false;
            if (landed) onHitGround?.Invoke();
        }
    }

    public class RigidbodyMotor : NetworkBehaviour
    {
        public Rigidbody rigid;
        /// <summary>
        /// This stub only finds its Rigidbody and never moves it; the game's RigidbodyMotor pushes
        /// its Rigidbody toward its move vector each physics step.
        /// </summary>
        void Awake() { if (!rigid) rigid = GetComponent<Rigidbody>(); }
    }
}
