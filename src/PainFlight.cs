/*
 * Implements a toggled flight mode for a character body. Each body gets one PainFlight component,
 * created on demand by For, which tracks how long sprint has been held. Steer turns the input
 * bank's move and aim into a flight velocity scaled by tuning values. Toggle switches a state
 * machine named "Flight" between its main state and Levitate. On the authority, Levitate raises
 * the motor's flight and antigravity grant counts on entry and lowers them on exit, and its
 * FixedUpdate returns to main when a landing condition holds; descend-landing depends on the
 * Descending flag that only Steer sets to true.
 */
using RoR2;
using UnityEngine;

namespace PainMod;

// Pain's toggle flight. Jump climbs, holding sprint descends, and W follows the crosshair's
// pitch past a deadzone. The "Flight" state machine holds Levitate while she is in the air.
public sealed class PainFlight : MonoBehaviour
{
    /// <summary>
    /// Optional sink for trace text; it is invoked null-conditionally, so leaving it unset is fine.
    /// </summary>
    public static System.Action<string> Trace;
    public static bool HoldToLevitate = true;
    public static float HoldSeconds = 0.3f;
    // sprint has to be held this long before it turns into "descend"
    public static float DescendHold = 0.18f;

    public CharacterBody body;
    public EntityStateMachine machine;
    public float lastPress = -9f;
    public float lastToggle = -9f;
    public float holdTime;
    public bool jumpWasDown;
    public bool releaseRequired;
    public bool wasAirborne;
    /// <summary>
    /// Seconds sprint has been held without release; it restarts at zero on each new press.
    /// </summary>
    public float descendHeld;
    public bool sprintWasDown;
    /// <summary>
    /// Set once sprint is held past DescendHold; it keeps forcing the body out of sprinting until
    /// the button is released.
    /// </summary>
    public bool sprintBlocked;
    /// <summary>
    /// Written by Steer each tick and read by Levitate.FixedUpdate to trigger a descend landing.
    /// </summary>
    public bool Descending;
    /// <summary>
    /// Time.time when Levitate was entered, or -1 while not levitating.
    /// </summary>
    public float levitatingSince = -1;

    /// <summary>
    /// Looked up by name through reflection; it is null if the field does not exist, and SprintHeld
    /// then falls back to the bank's sprint state.
    /// </summary>
    private static readonly System.Reflection.FieldInfo rawSprint = typeof(InputBankTest).GetField("rawSprintInput");

    // the raw sprint button when it can be read, otherwise the bank's sprint state
    public static bool SprintHeld(InputBankTest ib)
    {
        if (rawSprint != null)
        {
            var v = rawSprint.GetValue(ib);
            if (v is InputBankTest.ButtonState bs) return bs.down;
        }
        return ib.sprint.down;
    }

    public static PainFlight For(CharacterBody b)
    {
        if (!b) return null;
        var f = b.GetComponent<PainFlight>();
        // The body reference is assigned only when the component is created here.
        if (!f) { f = b.gameObject.AddComponent<PainFlight>(); f.body = b; }
        return f;
    }

    public static bool Flying(CharacterBody b)
    {
        var f = For(b);
        if (!f) return false;
        // The machine is cached after the first successful lookup; while it is missing, the lookup
        // repeats on every call.
        if (!f.machine) f.machine = EntityStateMachine.FindByCustomName(b.gameObject, "Flight");
        return f.machine && f.machine.state is Levitate;
    }

    public static void Toggle(CharacterBody b)
    {
        var f = For(b);
        if (!f) return;
        if (!f.machine) f.machine = EntityStateMachine.FindByCustomName(b.gameObject, "Flight");
        if (!f.machine) return;
        f.lastToggle = Time.fixedTime;
        // The trace below negates the machine's current state, so it reports the state being
        // switched to while the change is still only queued.
        if (f.machine.state is Levitate) f.machine.SetNextStateToMain();
        else f.machine.SetNextState(new Levitate());
        Trace?.Invoke("FLIGHT toggle -> " + !(f.machine.state is Levitate) + " t=" + Time.fixedTime.ToString("0.00"));
    }

    public static Vector3 Steer(CharacterBody b, InputBankTest bank)
    {
        Vector3 want = bank.moveVector;
        Vector3 aim = bank.aimDirection;
        // Aim is flattened to a horizontal heading; if aim is almost straight up or down, the
        // body's forward is used instead.
        Vector3 heading = aim; heading.y = 0f;
        heading = heading.sqrMagnitude > 0.0001f ? heading.normalized : b.transform.forward;
        Vector3 right = Vector3.Cross(Vector3.up, heading);
        float fwd = Vector3.Dot(want, heading);
        float side = Vector3.Dot(want, right);
        float pitch = Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
        float dz = Tuning.FlightPitchDeadzone.Value;
        // Pitch past the deadzone is rescaled so that 90 still maps to 90. With a deadzone of 10,
        // a pitch of 55 gives (55-10)*90/80 = 50.6 degrees, and a pitch of 5 gives 0. Max(1, ...)
        // keeps the divisor positive for large deadzones.
        float climb = Mathf.Sign(pitch) * Mathf.Max(0f, Mathf.Abs(pitch) - dz) * 90f / Mathf.Max(1f, 90f - dz) * Mathf.Deg2Rad;
        // Only forward input is tilted by the climb angle; strafe input stays horizontal.
        Vector3 v = heading * (fwd * Mathf.Cos(climb)) + Vector3.up * (fwd * Mathf.Sin(climb)) + right * side;
        v *= Tuning.FlightSpeed.Value;
        var f = For(b);
        float dt = Time.fixedDeltaTime;
        bool sprint = SprintHeld(bank);
        bool jump = bank.jump.down;
        if (f)
        {
            // A fresh press restarts the timer and lifts the block left over from an earlier hold.
            if (sprint && !f.sprintWasDown) { f.descendHeld = 0f; f.sprintBlocked = false; }
            f.descendHeld = sprint ? f.descendHeld + dt : 0f;
            if (sprint && f.descendHeld > DescendHold) f.sprintBlocked = true;
            if (!sprint) f.sprintBlocked = false;
            f.sprintWasDown = sprint;
            // Holding jump suppresses descending even after a long sprint hold.
            f.Descending = f.descendHeld > DescendHold && !jump;
            if (f.sprintBlocked && b.isSprinting) b.isSprinting = false;
        }
        // Climb and descend tuning is divided by the effective move speed, floored at 1. With
        // moveSpeed 7 and a 1.45 sprint multiplier the divisor is 10.15, so a climb value of 20
        // adds about 1.97 upward.
        float unit = Mathf.Max(1f, b.moveSpeed * (b.isSprinting ? b.sprintingSpeedMultiplier : 1f));
        if (jump) v += Vector3.up * (Tuning.FlightClimb.Value / unit);
        else if (f && f.Descending)
        {
            // Upward components from pitched forward input are cancelled so descending always
            // lowers her.
            if (v.y > 0f) v.y = 0f;
            v += Vector3.down * (Tuning.FlightDescend.Value / unit);
        }
        // above the altitude cap only the climb is cut off
        if (AltitudeAboveTerrain(b.footPosition, 400f) > Tuning.FlightMaxAltitude.Value && v.y > 0f) v.y = 0f;
        return v;
    }

    // distance down to the world geometry under her, 9999 when nothing is in range
    public static float AltitudeAboveTerrain(Vector3 p, float range)
    {
        // The ray starts 0.2 above the feet so that ground right at foot level is still hit, and
        // that offset is subtracted from the result; only the world layer counts, and triggers are
        // ignored.
        if (!Physics.Raycast(p + Vector3.up * 0.2f, Vector3.down, out var hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return 9999f;
        return hit.distance - 0.2f;
    }
}

// the Flight slot's state while she is in the air. Ticks itself to Main on landing.
public sealed class Levitate : EntityStates.BaseState
{
    /// <summary>
    /// The aim thresholds compare against aimDirection.y, the sine of pitch: -0.3 is about 17.5
    /// degrees down and -0.5 is 30 degrees down.
    /// </summary>
    public static float LandHeight = 0.6f;
    public static float LowLand = 1.1f;
    public static float LandAimY = -0.3f;    // you are actually looking down at it
    public static float SteepAimY = -0.5f;
    public static float SteepLand = 3.8f;
    /// <summary>
    /// Saved in OnEnter and restored in OnExit.
    /// </summary>
    private float airControlWas;
    /// <summary>
    /// Set only when the grants were applied on the authority, so OnExit never releases grants it
    /// did not take.
    /// </summary>
    private bool granted;
    private float groundedFor;
    private float lowFor;
    private bool landedByDescend;

    public override void OnEnter()
    {
        base.OnEnter();
        var f = PainFlight.For(base.characterBody);
        // The descend timer is cleared, so a sprint already held has to pass DescendHold again
        // before it can end this flight.
        if (f) { f.levitatingSince = Time.time; f.descendHeld = 0f; f.Descending = false; }
        if (base.characterMotor && base.isAuthority)
        {
            // grant flight and antigravity for as long as the state lasts
            var fp = base.characterMotor.flightParameters;
            // The parameters are copied into locals, so each count is incremented and then
            // assigned back to the motor.
            fp.channeledFlightGranterCount++;
            base.characterMotor.flightParameters = fp;
            var gp = base.characterMotor.gravityParameters;
            gp.channeledAntiGravityGranterCount++;
            base.characterMotor.gravityParameters = gp;
            airControlWas = base.characterMotor.airControl;
            base.characterMotor.airControl = Tuning.FlightAirControl.Value;
            granted = true;
            // lift her off the ground
            base.characterMotor.Motor.ForceUnground(0.2f);
            var v0 = base.characterMotor.velocity;
            // Upward speed is at least 3.5 and keeps 20% of any larger existing vertical speed.
            base.characterMotor.velocity = new Vector3(v0.x, Mathf.Max(v0.y * 0.2f, 3.5f), v0.z);
        }
        if (base.characterBody) PainFx.LevitateStart(base.characterBody);
        Plugin.Log.LogInfo("PAIN_FLIGHT levitate on authority=" + base.isAuthority + " h=" + (base.characterBody ? PainFlight.AltitudeAboveTerrain(base.characterBody.footPosition, 400f).ToString("0.0") : "?"));
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        // Only the authority decides when to land; on other instances the state ends only when the
        // machine is changed from elsewhere.
        if (!base.isAuthority || !base.characterMotor) return;
        var bank = base.inputBank;
        var f = PainFlight.For(base.characterBody);
        // Land on the ground by going down into it, not with W
        if (f && f.Descending && base.fixedAge > 0.25f && (base.characterMotor.isGrounded || PainFlight.AltitudeAboveTerrain(base.characterBody.footPosition, 5f) < Levitate.LandHeight))
        {
            var vd = base.characterMotor.velocity;
            // Downward speed of at least 8 drives her onto the ground as the grants are released.
            base.characterMotor.velocity = new Vector3(vd.x, Mathf.Min(vd.y, -8f), vd.z);
            landedByDescend = true;
            Plugin.Log.LogInfo("PAIN_FLIGHT land (sprint descend) h=" + PainFlight.AltitudeAboveTerrain(base.characterBody.footPosition, 5f).ToString("0.00") + " grounded=" + base.characterMotor.isGrounded);
            outer.SetNextStateToMain();
            return;
        }
        float altNow = PainFlight.AltitudeAboveTerrain(base.characterBody.footPosition, 5f);
        bool lookingDown = bank.aimDirection.y < LandAimY;
        bool lookingVeryDown = bank.aimDirection.y < SteepAimY;
        // Landing by aiming down: close to the ground, or aiming steeply down at something
        // a bit further away while not moving.
        if (base.fixedAge > 0.8f && !bank.jump.down && lookingDown
            && (base.characterMotor.isGrounded || altNow < Levitate.LowLand
                || (lookingVeryDown && altNow < Levitate.SteepLand && bank.moveVector.sqrMagnitude < 0.01f)))
        {
            lowFor += Time.fixedDeltaTime;
        }
        else
        {
            lowFor = 0f;
        }
        if (lowFor >= 0.1f)
        {
            var v0 = base.characterMotor.velocity;
            base.characterMotor.velocity = new Vector3(v0.x, Mathf.Min(v0.y, -8f), v0.z);
            landedByDescend = true;
            Plugin.Log.LogInfo("PAIN_FLIGHT land (aim down at the ground) h=" + altNow.ToString("0.00") + " grounded=" + base.characterMotor.isGrounded + " aimY=" + base.inputBank.aimDirection.y.ToString("0.00") + " move=" + base.inputBank.moveVector.magnitude.ToString("0.0"));
            outer.SetNextStateToMain();
            return;
        }
        // Standing on the ground, not jumping and looking slightly down for long enough ends the flight
        if (base.characterMotor.isGrounded && !bank.jump.down && base.fixedAge > 1.2f && bank.aimDirection.y < -0.15f)
        {
            groundedFor += Time.fixedDeltaTime;
        }
        else
        {
            groundedFor = 0f;
        }
        // Move input also blocks this exit, so walking on the ground keeps the flight going.
        if (groundedFor >= Tuning.FlightLandSeconds.Value && bank.moveVector.sqrMagnitude < 0.01f)
        {
            outer.SetNextStateToMain();
            return;
        }
        // keep air control available while airborne
        if (!base.characterMotor.isGrounded) base.characterMotor.disableAirControlUntilCollision = false;
    }

    public override void OnExit()
    {
        if (granted && base.characterMotor)
        {
            // release the grants taken in OnEnter
            var fp = base.characterMotor.flightParameters;
            // Counts are clamped at zero so an extra release never drives them negative.
            fp.channeledFlightGranterCount = Mathf.Max(0, fp.channeledFlightGranterCount - 1);
            base.characterMotor.flightParameters = fp;
            var gp = base.characterMotor.gravityParameters;
            gp.channeledAntiGravityGranterCount = Mathf.Max(0, gp.channeledAntiGravityGranterCount - 1);
            base.characterMotor.gravityParameters = gp;
            base.characterMotor.airControl = airControlWas;
            granted = false;
        }
        var pf = PainFlight.For(base.characterBody);
        if (pf) pf.levitatingSince = -1f;
        Plugin.Log.LogInfo("PAIN_FLIGHT levitate off authority=" + base.isAuthority);
        base.OnExit();
    }

    /// <summary>
    /// Only interrupts at Death priority can replace this state.
    /// </summary>
    public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Death; }
}
