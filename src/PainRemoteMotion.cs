using RoR2;
using UnityEngine;

namespace PainMod
{
    // Pain's motion as the presentation reads it. On the authority it comes from the body's motor;
    // on a remote copy, whose motor does not simulate, it is observed from the body's movement.
    public sealed class PainRemoteMotion : MonoBehaviour
    {
        CharacterBody body;
        Vector3 lastPos;
        bool hasLast;
        int lastJumpCount;

        public Vector3 Velocity { get; private set; }
        public bool Grounded { get; private set; }
        public int JumpSerial { get; private set; }
        public float LastJumpAt { get; private set; } = -99f;
        public bool Remote => body && !body.hasEffectiveAuthority;

        public static PainRemoteMotion For(CharacterBody b)
        {
            return b ? b.GetComponent<PainRemoteMotion>() : null;
        }

        void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        void FixedUpdate()
        {
            if (!body) return;
            float dt = Time.fixedDeltaTime;
            CharacterMotor motor = body.characterMotor;
            bool own = !Remote && motor;
            Vector3 pos = transform.position;
            Vector3 raw = own ? motor.velocity : hasLast ? (pos - lastPos) / dt : Vector3.zero;
            lastPos = pos;
            hasLast = true;
            float prevVy = Velocity.y;
            // A rate of 20 closes about a third of the gap per step at dt 0.02, enough to hide the
            // steps of network updates on a remote copy.
            Velocity = Vector3.Lerp(Velocity, raw, 1f - Mathf.Exp(-dt * 20f));
            if (own)
            {
                Grounded = motor.isGrounded;
                // jumpCount rises by one per jump and falls back to 0 on landing.
                if (motor.jumpCount > lastJumpCount) Jumped();
                lastJumpCount = motor.jumpCount;
            }
            else
            {
                // A short ray under the feet stands in for the ground contact, and a rise through
                // 4 m/s upward for the jump.
                Grounded = Velocity.y < 1f && Physics.Raycast(body.footPosition + Vector3.up * 0.1f, Vector3.down,
                    0.35f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                if (prevVy < 4f && Velocity.y >= 4f) Jumped();
            }
        }

        void Jumped()
        {
            JumpSerial++;
            LastJumpAt = Time.time;
        }
    }
}
