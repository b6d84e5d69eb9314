/*
 * Moves one character body at a time under server control through a small state machine of pull,
 * hold, repel and restrain, kept as a component on the victim. The static entry points Pull, Repel
 * and Restrain attach the component if needed, claim it through Take by priority, fill in the
 * state's parameters and switch the body's own physics off. FixedUpdate then sends each physics
 * tick to the step method for the current mode until a deadline, arrival, landing or death calls
 * EndControl. EndControl restores the body's motors and gravity and trims its velocity. Held,
 * Captured, SnapHold, Carry and Release let other code query or reshape an active state, and
 * Active lists every component between a successful Take and its end.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
    // One authority per body. Every magnet outcome is a STATE of this, not a competing caller:
    // Pull -> Hold -> Release/Repel/Restrain. A caller of equal or higher priority replaces the
    // current state; a lower one is refused.
    public sealed class PainGravity : MonoBehaviour
    {
        /// <summary>
        /// Optional sink for the diagnostic strings built throughout; with the null-conditional
        /// Invoke, the message arguments are not even evaluated while it is unset.
        /// </summary>
        public static Action<string> Trace;
        /// <summary>
        /// Take adds a component here without duplicates; EndControl and OnDestroy remove it.
        /// </summary>
        public static readonly List<PainGravity> Active = new List<PainGravity>();

        public CharacterBody body;
        public CharacterBody owner;
        private HealthComponent hc;
        private CharacterMotor motor;
        private RigidbodyMotor rmotor;
        private Rigidbody rb;
        private SetStateOnHurt ssoh;

        /// <summary>
        /// None means idle; FixedUpdate disables the component if it runs while the mode is None.
        /// </summary>
        public GravMode mode = GravMode.None;
        /// <summary>
        /// Priority of the current claim: 1 for a Repel that does not break holds, 2 for Pull and a
        /// breaking Repel, 3 for Restrain; EndControl resets it to 0.
        /// </summary>
        public int priority;
        public DamageSource source = DamageSource.Secondary;
        public string sourceTag = "";
        /// <summary>
        /// Evaluated every tick rather than stored as a point, so the target can follow a moving
        /// owner; cleared on end.
        /// </summary>
        public Func<Vector3> anchor;
        public float speed;
        public float holdSeconds;
        /// <summary>
        /// Absolute Time.fixedTime after which FixedUpdate ends whatever state is still running.
        /// </summary>
        public float endAt;
        /// <summary>
        /// The pull's ease-in, its stall test and the repel flight clock all measure from this;
        /// pausing pushes it forward.
        /// </summary>
        public float started;
        /// <summary>
        /// Phase origin of the hold bob.
        /// </summary>
        public float arriveAt = -1f;
        /// <summary>
        /// StepHold releases once fixedTime reaches this.
        /// </summary>
        public float holdUntil;
        public bool arrived;
        public Vector3 repelVel;
        public float impactCoef;
        public float bowlCoef;
        /// <summary>
        /// Velocity as left at the end of the previous repel tick, compared with the current one to
        /// detect a wall.
        /// </summary>
        private Vector3 prevVel;
        private bool launched;
        /// <summary>
        /// Metres the core has moved since Take, summed each tick; feeds the stall test, the
        /// champion travel cap and trace output.
        /// </summary>
        public float travelled;
        private Vector3 lastPos;
        /// <summary>
        /// When set, a hold keeps the body where it is instead of steering it to the anchor.
        /// </summary>
        public bool blocked;
        private float lastImpact = -9f;
        /// <summary>
        /// Health components this flight has already struck, so each is bowled into at most once
        /// per launch; Take clears it.
        /// </summary>
        private readonly HashSet<HealthComponent> bowled = new HashSet<HealthComponent>();
        /// <summary>
        /// Invoked at most once per claim, from Arrive; an exception from it is logged, not
        /// rethrown.
        /// </summary>
        public Action<PainGravity> onArrive;
        public object owningEvent;
        public int orbitSlot;
        /// <summary>
        /// While true, StepPull freezes the body and its clock.
        /// </summary>
        public bool paused;
        /// <summary>
        /// True when Pull was called with suspend false: no Suspended buff, and ground-like
        /// blockers are slid along instead of ending the pull.
        /// </summary>
        public bool noSuspend;
        // Per-mass factor: how much of the authored distance/force this body actually gets moved.
        public float disp = 1f;
        /// <summary>
        /// Champion and boss pulls count as arrived once travelled reaches this; Pull sets 4.5 for
        /// them and 999 otherwise.
        /// </summary>
        public float maxTravel = 999f;
        /// <summary>
        /// Selects the stiffer gain and speed cap in StepHold; set by SnapHold and Carry, cleared
        /// by Take.
        /// </summary>
        public bool carry;

        /// <summary>
        /// Record what BeginHold or BeginRepel switched off, so EndControl and OnDestroy turn back
        /// on only what this component turned off.
        /// </summary>
        private bool rmotorDisabled, usedGravity;
        /// <summary>
        /// Core height at Take; StepRestrain caps how far above it the body may be lifted.
        /// </summary>
        private float startY;
        // Only one wall impact per launch.
        private bool wallDone;

        /// <summary>
        /// Falls back to the transform once the body reference is gone.
        /// </summary>
        public Vector3 Core { get { return body ? body.corePosition : transform.position; } }
        public float Radius { get { return body ? Mathf.Max(0.4f, body.radius) : 0.6f; } }

        // Queries used by the rest of the mod: is this body held / captured.
        public static PainGravity Get(CharacterBody b)
        {
            return b ? b.GetComponent<PainGravity>() : null;
        }
        public static bool Held(CharacterBody b)
        {
            // Held also requires the component to be enabled; Captured below checks only the mode.
            PainGravity g = Get(b); return g && g.isActiveAndEnabled && (g.mode == GravMode.Pull || g.mode == GravMode.Hold);
        }
        public static bool Captured(CharacterBody b)
        {
            PainGravity g = Get(b); return g && g.mode == GravMode.Restrain;
        }

        public static float Displacement(CharacterBody b)
        {
            // A missing body counts as fully movable. Otherwise the factor is sqrt(150 / mass)
            // clamped to 0.28..1: mass 150 gives 1, 600 gives 0.5, 3000 gives about 0.22 and is
            // raised to 0.28, and any mass under 150 is capped at 1.
            if (!b) return 1f;
            if (b.isChampion || b.isBoss) return 0.16f; // never "free"; 0 would make the mod no-op on them
            // Scaled by the body's own mass.
            return Mathf.Clamp(Mathf.Sqrt(150f / Mathf.Max(1f, Combat.Mass(b))), 0.28f, 1f);
        }

        private static PainGravity Ensure(CharacterBody b)
        {
            PainGravity g = b.GetComponent<PainGravity>();
            // A component is added only when none is found, so repeated calls share one per body.
            if (!g)
            {
                g = b.gameObject.AddComponent<PainGravity>();
                g.Init(b);
            }
            return g;
        }

        private void Init(CharacterBody b)
        {
            body = b; hc = b.healthComponent;
            motor = b.characterMotor;
            rmotor = b.GetComponent<RigidbodyMotor>();
            rb = b.rigidbody ? b.rigidbody : b.GetComponent<Rigidbody>();
            ssoh = b.GetComponent<SetStateOnHurt>();
            // Init leaves the component disabled, so FixedUpdate does nothing until a Take enables
            // it.
            enabled = false;
        }

        // A caller with equal or higher priority ends the current state and takes over.
        private bool Take(int prio, bool force)
        {
            // Refused only when an active state has strictly higher priority and force is false.
            // An equal priority replaces: a second Pull (2) overrides a running Pull, while a
            // non-breaking Repel (1) is refused by Pull, Hold or Restrain.
            if (enabled && mode != GravMode.None && priority > prio && !force) return false;
            // The old state is ended first so its motor, gravity and buff changes are undone
            // before the new state records them again.
            if (enabled && mode != GravMode.None) EndControl(false);
            priority = prio;
            started = Time.fixedTime;
            // Per-claim bookkeeping is reset here so nothing carries over from the replaced state.
            arrived = false; blocked = false; travelled = 0f;
            lastPos = Core;
            bowled.Clear(); launched = false;
            startY = Core.y;
            wallDone = false;
            carry = false;
            noSuspend = false;
            if (!Active.Contains(this)) Active.Add(this);
            enabled = true;
            return true;
        }

        // ---------------------------------------------------------------- public entry points

        public static PainGravity Pull(CharacterBody owner, CharacterBody victim, Func<Vector3> anchor,
                                       float speed, float hold, DamageSource src, string tag,
                                       Action<PainGravity> onArrive = null, bool suspend = true)
        {
            // Server only, with both bodies present and the victim alive; a null return means
            // nothing was started.
            if (!NetworkServer.active || !victim || !owner ||
                !victim.healthComponent || !victim.healthComponent.alive) return null;
            PainGravity g = Ensure(victim);
            // Pull claims at priority 2, so a running Restrain refuses it.
            if (!g.Take(2, false)) return null;
            g.owner = owner;
            g.mode = GravMode.Pull;
            g.noSuspend = !suspend;
            g.anchor = anchor;
            g.speed = speed; g.holdSeconds = hold;
            g.source = src; g.sourceTag = tag; g.onArrive = onArrive;
            g.disp = Displacement(victim);
            g.maxTravel = (victim.isChampion || victim.isBoss) ? 4.5f : 999f;
            // Hard deadline 3.2 s after start; Arrive later extends it to cover the hold.
            g.endAt = Time.fixedTime + 3.2f;
            // BeginHold also serves the pull phase; because mode is already Pull it adds the
            // Suspended buff unless noSuspend is set.
            g.BeginHold();
            g.Stun(3f);
            // anchor() is called once more here, only for the log line.
            Trace?.Invoke("GRAV pull " + Name(victim) + " mass=" + Combat.Mass(victim).ToString("0") +
                              " disp=" + g.disp.ToString("0.00") + " from=" + V(g.Core) + " to=" + V(anchor()));
            return g;
        }

        // velocity is the impact direction, magnitude = target launch speed (before displacement).
        public static PainGravity Repel(CharacterBody owner, CharacterBody victim, Vector3 velocity,
                                        float impactCoef, float bowlCoef, DamageSource src, string tag,
                                        bool breakHold = true)
        {
            if (!NetworkServer.active || !victim || !owner ||
                !victim.healthComponent || !victim.healthComponent.alive) return null;
            PainGravity g = Ensure(victim);
            // With breakHold false the claim is made at priority 1, so it cannot interrupt a pull,
            // hold or restrain.
            if (!g.Take(breakHold ? 2 : 1, false)) return null;
            g.owner = owner;
            g.mode = GravMode.Repel;
            g.source = src; g.sourceTag = tag;
            g.impactCoef = impactCoef; g.bowlCoef = bowlCoef;
            g.disp = Displacement(victim);
            // Launch speed scales with displacement: a 30 m/s request on a body with disp 0.5
            // becomes 15 m/s, and champions or bosses are then capped at 9.
            Vector3 v = velocity * g.disp;
            if (victim.isChampion || victim.isBoss)
                v = Vector3.ClampMagnitude(v, 9f); // "never loses footing"
            g.repelVel = v;
            // Bodies with a rigidbody motor get a 1.1 s flight allowance, others 2.6 s.
            g.endAt = Time.fixedTime + (g.rmotor ? 1.1f : 2.6f);
            g.Stun(0.9f);
            g.BeginRepel();
            Trace?.Invoke("GRAV repel " + tag + " " + Name(victim) + " mass=" + Combat.Mass(victim).ToString("0") +
                              " disp=" + g.disp.ToString("0.00") + " v=" + V(v) + " at=" + V(g.Core));
            return g;
        }

        public static PainGravity Restrain(CharacterBody owner, CharacterBody victim,
                                           Func<Vector3> anchor, float until,
                                           DamageSource src, string tag, int slot)
        {
            if (!NetworkServer.active || !victim || !owner ||
                !victim.healthComponent || !victim.healthComponent.alive) return null;
            PainGravity g = Ensure(victim);
            // Priority 3 is the highest used here, so only another Restrain or a forced claim can
            // replace it.
            if (!g.Take(3, false)) return null;
            g.owner = owner;
            g.mode = GravMode.Restrain;
            g.anchor = anchor;
            g.source = src; g.sourceTag = tag; g.orbitSlot = slot;
            g.disp = Displacement(victim);
            // until is an absolute fixedTime, not a duration.
            g.endAt = until;
            // With mode Restrain, BeginHold skips the Suspended buff and only disables motors and
            // gravity.
            g.BeginHold();
            g.Stun(1.5f);
            Trace?.Invoke("GRAV restrain " + Name(victim) + " disp=" + g.disp.ToString("0.00"));
            return g;
        }

        public static void Release(CharacterBody victim)
        {
            PainGravity g = Get(victim);
            // Only an active state is ended; a disabled component is left alone.
            if (g && g.enabled) g.EndControl(true);
        }

        // Switch a pulled or held body to the hold point in front of its owner.
        public static void SnapHold(CharacterBody victim)
        {
            PainGravity g = Get(victim);
            if (!g || !g.enabled || !NetworkServer.active) return;
            // A pull still in flight is turned into a hold first: Arrive sets mode Hold and runs
            // onArrive before the anchor is replaced.
            if (g.mode == GravMode.Pull) g.Arrive(Time.fixedTime);
            // Restrain and Repel are not affected.
            if (g.mode != GravMode.Hold) return;
            g.blocked = false;
            g.carry = true;
            CharacterBody o = g.owner;
            CharacterBody vb = victim;
            // The locals are captured, so the anchor keeps following this owner even if g.owner is
            // reassigned later.
            g.anchor = delegate () { return LockPoint(o, vb); };
        }

        // Hold point ahead of the owner, lifted clear of the ground beneath it.
        public static float LockAhead = 2.6f;
        public static float LockClear = 1.3f;
        public static float LockSide = 0.7f;
        public static float GlanceLoss = 5f;

        public static Vector3 LockPoint(CharacterBody o, CharacterBody v)
        {
            // Without an owner the victim's own core is returned, so the hold stays in place.
            if (!o) return v ? v.corePosition : Vector3.zero;
            Vector3 ad = o.inputBank ? Aim.Flat(o.inputBank.aimDirection) : Aim.Flat(o.transform.forward);
            float vr = v ? Mathf.Clamp(v.radius, 0.4f, 3f) : 0.6f;
            // With owner radius 1 and victim radius 1 the point sits 1 + 1.3 + 1 = 3.3 m ahead
            // along the flat aim, 0.7 m to the right (Cross(up, aim)) and 0.25 m up.
            Vector3 p = o.corePosition + ad * (o.radius + LockAhead * 0.5f + vr) +
                        Vector3.Cross(Vector3.up, ad) * LockSide + Vector3.up * 0.25f;
            RaycastHit h;
            // The ray starts 1 m above the point; if ground is found the height is only ever
            // raised, to ground + vr + LockClear, so ground at y 10 with vr 1 gives at least 12.3.
            if (Physics.Raycast(p + Vector3.up, Vector3.down, out h, vr + LockClear + 3f,
                                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                p.y = Mathf.Max(p.y, h.point.y + vr + LockClear);
            return p;
        }

        // The held body stays over the thrower while they walk, jump and turn for up to `seconds`.
        public static bool Carry(CharacterBody victim, float seconds)
        {
            PainGravity g = Get(victim);
            // Only a Hold can be carried; SnapHold is the path that converts a pull first.
            if (!g || !g.enabled || g.mode != GravMode.Hold || !NetworkServer.active) return false;
            float now = Time.fixedTime;
            // Mathf.Max means a call can only lengthen the carry; endAt stays 0.1 s past the new
            // holdUntil so the deadline does not cut it short.
            g.holdUntil = Mathf.Max(g.holdUntil, now + seconds);
            g.endAt = Mathf.Max(g.endAt, g.holdUntil + 0.1f);
            g.carry = true;
            g.blocked = false; // an authored spot, which is the whole point of carrying it
            g.Stun(seconds + 0.3f);
            CharacterBody o = g.owner;
            CharacterBody vb = victim;
            g.anchor = delegate () { return LockPoint(o, vb); };
            Trace?.Invoke("GRAV carry " + Name(victim) + " for=" + seconds.ToString("0.0"));
            Plugin.Log.LogInfo("PAIN_IMPALE carry " + Name(victim) + " " + seconds.ToString("0.0") + " s");
            return true;
        }

        private void BeginHold()
        {
            // The buff definition itself is tested before use, so it is skipped when
            // PainBuffs.Suspended is not set.
            if (mode == GravMode.Pull && !noSuspend && PainBuffs.Suspended && !body.HasBuff(PainBuffs.Suspended))
                body.AddBuff(PainBuffs.Suspended);
            if (rmotor && rmotor.enabled) { rmotor.enabled = false; rmotorDisabled = true; }
            // Only a non-kinematic rigidbody is touched; its earlier useGravity is remembered so
            // EndControl re-enables gravity only if it had been on.
            if (rb && !rb.isKinematic) { usedGravity = rb.useGravity; rb.useGravity = false; }
            if (motor)
            {
                // Stops the body's own air steering from fighting the velocity written each tick
                // until it touches something.
                motor.disableAirControlUntilCollision = true;
                Unground();
            }
        }

        private void BeginRepel()
        {
            if (rmotor && rmotor.enabled) { rmotor.enabled = false; rmotorDisabled = true; }
            if (motor)
            {
                motor.disableAirControlUntilCollision = true;
                Unground();
                // A flat request of (20,0,0) has magnitude 20, so its y becomes max(0, 3.5 + 1.6)
                // = 5.1; bosses get this lift too, only champions are excluded.
                Vector3 rv = repelVel;
                // A grounded body given a flat launch slides; give ground targets a little lift.
                if (rv.y < 3.5f && !body.isChampion)
                    rv.y = Mathf.Max(rv.y, 3.5f + rv.magnitude * 0.08f);
                motor.velocity = rv;
                prevVel = rv;
            }
            else if (rb && !rb.isKinematic)
            {
                // The rigidbody path uses repelVel as given, without the lift.
                rb.velocity = repelVel; prevVel = repelVel;
            }
            launched = true;
            // The Launched buff tests the unlifted repelVel, so only requests above 12 m/s
            // qualify.
            if (PainBuffs.Launched && !body.HasBuff(PainBuffs.Launched) && !body.isChampion && !body.isBoss &&
                repelVel.magnitude > 12f)
                body.AddBuff(PainBuffs.Launched);
        }

        private void Unground()
        {
            try
            {
                // Ungrounds for 0.15 s; any exception is swallowed, leaving the body grounded
                // rather than aborting the caller.
                if (motor && motor.Motor) motor.Motor.ForceUnground(0.15f);
            }
            catch { }
        }

        private void Stun(float s)
        {
            if (!hc || !hc.alive) return;
            try
            {
                // Champions, bosses and unstunnable bodies are never stunned here.
                if (ssoh && ssoh.canBeStunned && !body.isChampion && !body.isBoss) ssoh.SetStun(s);
            }
            catch { }
        }

        private void Unstun()
        {
            if (!hc || !hc.alive) return;
            try
            {
                if (ssoh && ssoh.canBeStunned && !body.isChampion && !body.isBoss)
                {
                    EntityStateMachine stun = ssoh.targetStateMachine;
                    // Only a stun that is currently running with nothing queued is cut short, so a
                    // pending state set elsewhere is not overwritten.
                    if (stun && stun.nextState == null && stun.state is StunState)
                        stun.SetNextStateToMain();
                }
            }
            catch { }
        }

        // The single place the body's motion axis is written while a magnet owns it.
        private Vector3 Vel
        {
            get
            {
                // The character motor wins when a body has both it and a rigidbody.
                if (motor) return motor.velocity;
                return rb ? rb.velocity : Vector3.zero;
            }
            set
            {
                // A kinematic rigidbody is never written.
                if (motor) motor.velocity = value;
                else if (rb && !rb.isKinematic) rb.velocity = value;
            }
        }

        // If the target's motor has gravity on, add back the per-tick gravity step so the
        // requested velocity is what the body actually keeps.
        private Vector3 Compensate(Vector3 v)
        {
            // Physics.gravity.y is negative, so this adds one tick of fall back to y: gravity -30,
            // scale 1 and a 0.02 s tick add 0.6 m/s.
            if (motor && motor.useGravity)
                v.y -= Physics.gravity.y * motor.gravityScale * Time.fixedDeltaTime;
            return v;
        }

        public void EndControl(bool destroyNow)
        {
            // The ended mode is kept because the restore steps below depend on it.
            GravMode ended = mode;
            // Clearing mode before enabled is set false matters: the OnDisable that follows sees
            // None and does not call EndControl again.
            mode = GravMode.None;
            priority = 0;
            anchor = null;
            onArrive = null;

            if (body && PainBuffs.Suspended && body.HasBuff(PainBuffs.Suspended)) body.RemoveBuff(PainBuffs.Suspended);
            if (body && PainBuffs.Launched && body.HasBuff(PainBuffs.Launched)) body.RemoveBuff(PainBuffs.Launched);
            if (rmotorDisabled && rmotor) rmotor.enabled = true;
            rmotorDisabled = false;
            if (rb && usedGravity) rb.useGravity = true;
            usedGravity = false;
            // Holding states leave only a fraction of their velocity and no upward motion.
            // Repel keeps its throw, which is the point of it.
            if (motor)
            {
                if (ended == GravMode.Pull || ended == GravMode.Hold || ended == GravMode.Restrain)
                {
                    Vector3 v = motor.velocity;
                    // Velocity (10, 5, -4) becomes (2, 0, -0.8); downward motion keeps 20%, upward
                    // motion is dropped.
                    motor.velocity = new Vector3(v.x * 0.2f, Mathf.Min(v.y, 0f) * 0.2f, v.z * 0.2f);
                }
            }
            else if (rb && !rb.isKinematic)
            {
                if (ended == GravMode.Pull || ended == GravMode.Hold || ended == GravMode.Restrain)
                    rb.velocity *= 0.2f;
            }
            // Restrain does not cut its stun short, only Pull and Hold do.
            if (ended == GravMode.Pull || ended == GravMode.Hold) Unstun();

            Active.Remove(this);
            enabled = false;
            // Nothing is traced when the component was already idle.
            if (ended != GravMode.None)
                Trace?.Invoke("GRAV release " + ended + " " + Name(body) + " at=" + V(Core) +
                              " travelled=" + travelled.ToString("0.0") + " t=" + (Time.fixedTime - started).ToString("0.00"));
        }

        private void OnDisable()
        {
            // Any disable from elsewhere while a state is active still runs the full restore.
            if (mode != GravMode.None) EndControl(false);
        }

        private void OnDestroy()
        {
            // Destruction restores only the rigidbody motor and the list entry, not gravity or
            // velocity.
            Active.Remove(this);
            if (rmotorDisabled && rmotor) rmotor.enabled = true;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !hc || !hc.alive)
            {
                // Control ends when the server stops, the body goes or the victim dies; on death
                // the source tag is passed to PainDeathGuard.Watch.
                if (mode != GravMode.None) { string t = sourceTag; EndControl(false); if (body && hc && !hc.alive) PainDeathGuard.Watch(body, t); }
                return;
            }
            float now = Time.fixedTime;
            Vector3 c = Core;
            // Accumulated every enabled tick, whatever the mode.
            travelled += (c - lastPos).magnitude;
            lastPos = c;
            // The deadline is checked before dispatch, so a state past endAt never gets another
            // step.
            if (now >= endAt && mode != GravMode.None)
            {
                EndControl(false); // a state that never resolved still ends, it never idles forever
                return;
            }
            switch (mode)
            {
                case GravMode.Pull:     StepPull(now, c); break;
                case GravMode.Hold:     StepHold(now, c); break;
                case GravMode.Repel:    StepRepel(now, c); break;
                case GravMode.Restrain: StepRestrain(now, c); break;
                // An enabled component with no mode switches itself off.
                default: enabled = false; break;
            }
        }

        private void StepPull(float now, Vector3 c)
        {
            if (motor)
            {
                motor.disableAirControlUntilCollision = true;
                if (motor.isGrounded) Unground();
            }
            if (paused)
            {
                // The whole pull is paused, not just the clock, so the target does not keep
                // accelerating toward the arrive check.
                started += Time.fixedDeltaTime;
                // Because started moves with fixedTime, neither the ease-in nor the 0.45 s stall
                // test advances; endAt is not moved, so the overall deadline keeps counting.
                Vel = Compensate(Vector3.zero);
                return;
            }
            Vector3 dest = anchor != null ? anchor() : c;
            Vector3 to = dest - c;
            float dist = to.magnitude;
            float elapsed = now - started;
            float ease = Mathf.Clamp01(elapsed / 0.16f);
            // Smoothstep over the first 0.16 s: at 0.08 s the linear 0.5 stays 0.5 after shaping.
            ease = ease * ease * (3f - 2f * ease);
            // Eased-in, mass-scaled speed, capped near the anchor so the body arrives rather
            // than snapping. disp is itself already mass-scaled (sqrt(150/m)).
            float k = speed * Mathf.Lerp(0.25f, 1f, ease) * Mathf.Lerp(0.55f, 1f, disp);
            // Speed 40 at ease 0.5 and disp 0.5 gives k = 40 × 0.625 × 0.775 ≈ 19.4; at 1 m from
            // the anchor the cap is 1 × 9 + 2 = 11, so 11 is used.
            float speedNow = Mathf.Min(k, dist * 9f + 2f);
            bool stubborn = body.isChampion || body.isBoss;
            // Arrival happens within 0.55 m, or for a champion or boss once travelled reaches
            // maxTravel.
            if (dist < 0.55f || (stubborn && travelled >= maxTravel))
            {
                Arrive(now);
                return;
            }
            // A body that cannot be moved at all, or has not moved after a moment, is held
            // briefly where it is.
            if (motor == null && rmotor == null && (rb == null || rb.isKinematic) ||
                (now - started > 0.45f && travelled < 0.1f))
            {
                // Reached when the body has neither motor nor rigidbody motor and no movable
                // rigidbody, or after 0.45 s with under 0.1 m travelled; && binds tighter than ||,
                // so these are the two alternatives.
                blocked = true;
                Trace?.Invoke("GRAV pull immovable " + Name(body));
                Arrive(now);
                // Arrive set holdUntil to now + holdSeconds; this shortens the hold to 0.35 s at
                // most.
                holdUntil = now + Mathf.Min(0.35f, holdSeconds);
                return;
            }
            // The 0.001 floor avoids dividing by zero when the body sits on the anchor.
            Vector3 dir = to / Mathf.Max(0.001f, dist);
            RaycastHit blocker;
            // The probe radius is 70% of the body radius up to 1.2; a hit counts only if it lies
            // within this tick's travel plus 0.05 m.
            if (Physics.SphereCast(c, Mathf.Min(Radius * 0.7f, 1.2f), dir, out blocker,
                                   speedNow * Time.fixedDeltaTime + Radius * 0.5f,
                                   LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                && blocker.distance < speedNow * Time.fixedDeltaTime + 0.05f)
            {
                // Without suspension, ground-like surfaces are slid along instead of ending the pull.
                if (noSuspend && blocker.normal.y > 0.45f)
                {
                    // The direction is projected onto the surface, moved at speedNow and given 2
                    // m/s of lift to stay off the ground.
                    Vel = Compensate(Vector3.ProjectOnPlane(dir, blocker.normal).normalized * speedNow + Vector3.up * 2f);
                    return;
                }
                blocked = true;
                Trace?.Invoke("GRAV pull blocked " + Name(body) + " by " + (blocker.collider ? blocker.collider.name : "?") +
                              " at=" + V(blocker.point));
                Arrive(now);
                holdUntil = now + Mathf.Min(0.35f, holdSeconds);
                return;
            }
            Vel = Compensate(dir * speedNow);
        }

        private void Arrive(float now)
        {
            // The guard makes Arrive, and onArrive, run once per claim; Take resets it.
            if (arrived) return;
            arrived = true;
            mode = GravMode.Hold;
            // Champions and bosses are held where they are, not at the anchor.
            if (body.isChampion || body.isBoss) blocked = true;
            arriveAt = now; holdUntil = now + holdSeconds;
            // endAt is extended so the deadline falls 0.1 s after the hold ends.
            endAt = Mathf.Max(endAt, holdUntil + 0.1f);
            // The stun outlasts the hold by 0.3 s.
            Stun(holdSeconds + 0.3f);
            Trace?.Invoke("GRAV arrive " + Name(body) + " at=" + V(Core) + " t=" + (now - started).ToString("0.00") +
                              " travelled=" + travelled.ToString("0.0") + " blocked=" + blocked);
            try { onArrive?.Invoke(this); }
            catch (Exception e) { Plugin.Log.LogWarning("PAIN_GRAV arrive " + e.Message); }
        }

        // Hold at the anchor (or in place when blocked), with a small bob.
        private void StepHold(float now, Vector3 c)
        {
            // The hold ends here on its own clock, before any steering.
            if (now >= holdUntil) { EndControl(false); return; }
            if (motor)
            {
                motor.disableAirControlUntilCollision = true;
                if (motor.isGrounded) Unground();
            }
            // When blocked the target is the current point, so only the bob moves the body.
            Vector3 dest = blocked ? c : (anchor != null ? anchor() : c);
            dest.y += Mathf.Sin((now - arriveAt) * 7f) * 0.06f; // tiny visibility bob
            // A 2 m offset asks for 20 m/s normally and 28 m/s when carried, capped at 40 and 60.
            Vel = Compensate(Vector3.ClampMagnitude((dest - c) * (carry ? 14f : 10f), carry ? 60f : 40f));
        }

        // Drag toward the orbit anchor, with the lift capped for heavier bodies.
        private void StepRestrain(float now, Vector3 c)
        {
            if (motor)
            {
                motor.disableAirControlUntilCollision = true;
                // Bodies with disp 0.3 or less are not lifted off the ground.
                if (motor.isGrounded && disp > 0.3f) Unground();
            }
            Vector3 t = anchor != null ? anchor() : c;
            Vector3 to = t - c;
            // Champions and bosses lose 70% of their horizontal speed each tick and keep their
            // vertical speed, with no gravity compensation.
            if (body.isChampion || body.isBoss)
            {
                // Champions and bosses are never walked anywhere by the mod.
                Vel = new Vector3(Vel.x * 0.3f, Vel.y, Vel.z * 0.3f);
                return;
            }
            // The grip holds, it doesn't lift.
            float maxLift = disp >= 0.6f ? 999f : (disp >= 0.4f ? 6f : 2.5f);
            // Lift above the start height is unlimited at disp 0.6 or more, 6 m from 0.4, and 2.5
            // m below that: disp 0.5 caps an anchor 10 m up at 6 m.
            if (t.y - startY > maxLift) t.y = startY + maxLift;
            to = t - c;
            // Gain 3 capped between 8 and 26 m/s by disp: disp 0.5 allows 17 m/s, so 4 m away asks
            // for 12.
            float speedMax = Mathf.Lerp(8f, 26f, disp);
            Vel = Compensate(Vector3.ClampMagnitude(to * 3f, speedMax));
        }

        // Launch flight: one wall impact with damage and a damped bounce, bowling into other
        // bodies, and the end of control on landing.
        private void StepRepel(float now, Vector3 c)
        {
            // Flight time since the launch claim.
            float t = now - started;
            Vector3 vel = Vel;
            float speed = vel.magnitude;
            float prevSpeed = prevVel.magnitude;

            if (rb && !motor) // no PhysX gravity, so the arc is ours to write
            {
                // A rigidbody without a motor loses 1.5% of its speed each tick.
                vel *= 0.985f;
                Vel = vel;
            }
            if (motor) motor.disableAirControlUntilCollision = true;

            // At most one wall check per launch, only above the configured impact speed and after
            // 0.03 s of flight.
            if (!wallDone && prevSpeed > Tuning.ImpactSpeed.Value && t > 0.03f)
            {
                float dt = Time.fixedDeltaTime;
                Vector3 predicted = prevVel + Physics.gravity * dt *
                                    (motor && motor.useGravity ? motor.gravityScale : 0f);
                // Loss is the gap between the velocity expected from last tick plus gravity and
                // the actual one: expected (20, -0.6, 0) against actual (2, -0.6, 0) gives 18.
                float lost = (predicted - vel).magnitude;
                // 1) a wall along the previous direction of travel.
                RaycastHit hit;
                // The probe length is 1.6 ticks of travel at the old speed plus 30% of the radius.
                bool seen = Physics.SphereCast(c, Mathf.Min(Radius * 0.8f, 1.5f), prevVel / prevSpeed, out hit,
                                               prevSpeed * dt * 1.6f + Radius * 0.3f,
                                               LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                // Counts as a wall when it is steep and either most of the speed was lost or it is very close.
                bool erased = speed < prevSpeed * 0.45f && t > 0.06f;
                // normal.y below 0.7 keeps floors and gentle slopes from counting as walls.
                bool isWall = seen && hit.normal.y < 0.7f && (erased || hit.distance < prevSpeed * dt * 0.8f); // slopes are NOT "impact", no message
                // 2) otherwise, a wall along the direction of the lost velocity.
                if (!isWall && lost > GlanceLoss)
                {
                    RaycastHit ahead;
                    // A glancing stop is probed along the direction of the lost velocity once more
                    // than GlanceLoss of speed vanished.
                    if (Physics.SphereCast(c, Mathf.Min(Radius * 0.8f, 1.5f), (predicted - vel) / lost, out ahead,
                                           Radius * 0.6f + lost * dt * 2f + 0.35f,
                                           LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        && ahead.normal.y < 0.7f)
                    { hit = ahead; isWall = true; }
                }
                if (isWall)
                {
                    wallDone = true;
                    lastImpact = now;
                    // k rises from 0 at 0.6 × ImpactSpeed to 1 thirty m/s above that; at k 0.5
                    // damage is 0.675 of ImpactDamage × impactCoef and the effect scale is 1.35.
                    float k = Mathf.Clamp01((prevSpeed - Tuning.ImpactSpeed.Value * 0.6f) / 30f);
                    Vector3 p = hit.point;
                    Combat.Source = sourceTag + ".wall";
                    if (owner) Combat.DealRaw(owner, hc, p, Tuning.ImpactDamage.Value * impactCoef * (0.35f + 0.65f * k), 0.5f,
                                   false, Vector3.zero, source, DamageType.Generic);
                    PainFx.Impact(p, hit.normal, 0.7f + k * 1.3f);
                    // one bounce, dampened; nothing extra done against terrain
                    Vector3 refl = Vector3.Reflect(prevVel, hit.normal) * 0.22f;
                    // The rebound keeps 22% of the reflected velocity: 30 m/s straight into a wall
                    // comes back at 6.6 m/s.
                    Vel = refl; vel = refl; speed = refl.magnitude;
                    Trace?.Invoke("GRAV impact " + Name(body) + " speed=" + prevSpeed.ToString("0.0") + " lost=" + lost.ToString("0.0") +
                                      " angle=" + Vector3.Angle(-prevVel, hit.normal).ToString("0") + " k=" + k.ToString("0.00") +
                                      " at=" + V(p) + " collider=" + (hit.collider ? hit.collider.name : "?"));
                    Plugin.Log.LogInfo("PAIN_WALL impact " + sourceTag + " " + Name(body) + " speed=" + prevSpeed.ToString("0.0") +
                                       " lost=" + lost.ToString("0.0") + " incidence=" + Vector3.Angle(-prevVel, hit.normal).ToString("0") + "deg");
                }
            }
            // bowling: physically displaced bodies that hit other bodies
            if (bowlCoef > 0f && speed > 9f && owner)
            {
                // The overlap is centred where the body will be next tick; the shared buffer holds
                // at most 64 colliders.
                int n = Physics.OverlapSphereNonAlloc(c + vel * Time.fixedDeltaTime, Radius + 0.7f, buf,
                                                      LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
                for (int i = 0; i < n; i++)
                {
                    HurtBox hb = buf[i].GetComponent<HurtBox>();
                    // Skips colliders without a health component and the flying body itself.
                    if (!hb || !hb.healthComponent || hb.healthComponent == hc) continue;
                    if (bowled.Contains(hb.healthComponent)) continue;
                    CharacterBody v = hb.healthComponent.body;
                    // Combat.TargetBody decides whether the owner may hit this body.
                    if (!v || !Combat.TargetBody(v, owner)) continue;
                    PainGravity vg = Get(v);
                    // Two flying bodies that already struck each other do not trade hits back and
                    // forth.
                    if (vg && vg.enabled && vg.mode == GravMode.Repel && vg.bowled.Contains(hc)) continue;
                    // Marked before the Repel call so this body is not struck again this launch.
                    bowled.Add(hb.healthComponent);
                    Combat.Source = sourceTag + ".crash";
                    Combat.DealRaw(owner, hb.healthComponent, hb.transform.position,
                                   Tuning.BowlDamage.Value * bowlCoef, 0.5f, false, Vector3.zero, source,
                                   DamageType.Generic);
                    Vector3 moved = vel * 0.62f + Vector3.up * 3f;
                    // Damage above is dealt either way; the throw uses priority 1, so a body held
                    // or restrained by another state takes the hit without being launched.
                    PainGravity cg = Repel(owner, v, moved / Mathf.Max(0.2f, Displacement(v)) * Displacement(v),
                                           impactCoef * 0.7f, bowlCoef * 0.5f, source, sourceTag + ".crash", false);
                    // Added after Repel returns because its Take cleared the struck body's list;
                    // this keeps it from bowling back into this one.
                    if (cg) cg.bowled.Add(hc);
                    PainFx.Impact(hb.transform.position, -vel.normalized, 0.6f);
                    Trace?.Invoke("GRAV crash " + Name(body) + " -> " + Name(v) + " speed=" + speed.ToString("0.0"));
                    // The struck body is thrown; this one loses part of its speed.
                    vel *= 0.7f;
                    // Each body struck slows this one by 30%: two in one tick leave 0.49 of the
                    // speed.
                    Vel = vel;
                }
            }
            // Stored after the bounce and bowling slowdowns, so next tick's loss measures only new
            // changes.
            prevVel = vel;

            bool land;
            // Motor bodies land on ground contact after 0.25 s; rigidbodies without a motor end
            // after 0.9 s or below 2 m/s; anything else ends below 1.2 m/s after 0.3 s.
            if (motor && motor.isGrounded && t > 0.25f)
                land = true;
            else if (rb && !motor && (t > 0.9f || speed < 2f))
                land = true;
            else
                land = speed < 1.2f && t > 0.3f;
            if (land)
            {
                Trace?.Invoke("GRAV land " + Name(body) + " at=" + V(c) + " travelled=" + travelled.ToString("0.0") + " t=" + t.ToString("0.00"));
                EndControl(false);
            }
        }

        public static string Name(CharacterBody b)
        {
            // Drops the spawned-instance suffix for log lines.
            return b ? b.name.Replace("(Clone)", "") : "?";
        }
        public static string V(Vector3 v)
        {
            // One decimal per component, for trace output.
            return v.x.ToString("0.0") + "," + v.y.ToString("0.0") + "," + v.z.ToString("0.0");
        }

        /// <summary>
        /// Static, so all components share one buffer for the bowling overlap.
        /// </summary>
        private static readonly Collider[] buf = new Collider[64];
    }
}
