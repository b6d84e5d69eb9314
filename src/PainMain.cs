using EntityStates;
using RoR2;
using RoR2.Navigation;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
    public sealed class PainMain : GenericCharacterMain
    {
        public override void ProcessJump()
        {
            // Remote bodies and bodies without a motor keep the stock jump handling.
            if (!isAuthority || !characterMotor)
            {
                base.ProcessJump();
                return;
            }
            PainFlight f = PainFlight.For(characterBody);
            bool flying = PainFlight.Flying(characterBody);
            // Wall kick: while wall-bound near a wall, the wall-run owns Jump.
            // A held press must be released first so it can't chain.
            WallRun w = GetComponent<WallRun>();
            bool heldNow = inputBank && inputBank.jump.down;
            // While flying the wall-run never claims Jump, so the flight toggles still work.
            if (!flying && w && w.OwnsJump())
            {
                // Cleared so the stock jump cannot also fire on this press.
                jumpInputReceived = false;
                if (f)
                {
                    // -9 puts the last press far outside any tap window, so the next tap cannot
                    // pair with one made before the wall-run.
                    f.lastPress = -9f;
                    f.holdTime = 0f;
                    // A key held through the wall-run must be released before it can count as a
                    // hold or a fresh press.
                    f.releaseRequired = heldNow;
                    f.jumpWasDown = heldNow;
                }
                return;
            }
            // Hold-to-toggle mode: holding the jump key past the hold delay
            // toggles levitation.
            if (PainFlight.HoldToLevitate && f)
            {
                HoldJump(f, flying, heldNow);
                return;
            }
            // Double tap toggles flight.
            if (jumpInputReceived && f)
            {
                float now = Time.fixedTime;
                float gap = now - f.lastPress;
                // Returns before lastPress is updated, so repeat frames keep the original press
                // time as the reference.
                if (gap < 0.06f)
                {
                    jumpInputReceived = false;            // hold-autorepeat, not a tap
                    return;
                }
                f.lastPress = now;
                // Presses at 1.00 and 1.20 give gap 0.20, which toggles if the tap window is at
                // least 0.20 and the last toggle was over 0.35 s ago.
                if (gap <= Tuning.FlightTapWindow.Value && now - f.lastToggle > 0.35f)
                {
                    Plugin.Log.LogInfo("PAIN_FLIGHT double tap gap=" + gap.ToString("0.000") + " jumps=" + characterMotor.jumpCount + "/" + characterBody.maxJumpCount + " flying=" + flying);
                    PainFlight.Toggle(characterBody);
                    // Reset so a third quick tap does not pair with the second and toggle again.
                    f.lastPress = -9f;
                    jumpInputReceived = false;
                    return;
                }
            }
            // Jump never reaches the stock handler while flying, so no air jumps are spent.
            if (flying)
            {
                jumpInputReceived = false;
                return;
            }
            base.ProcessJump();
        }

        private void HoldJump(PainFlight f, bool flying, bool down)
        {
            float now = Time.fixedTime;
            bool grounded = characterMotor.isGrounded;
            // Edge detection must read jumpWasDown before it is overwritten on the next line.
            bool pressed = down && !f.jumpWasDown;
            f.jumpWasDown = down;
            if (!down)
            {
                f.holdTime = 0f;
                f.releaseRequired = false;
            }
            // Landing with Jump still held: require a fresh press for the next hold.
            if (grounded && f.wasAirborne && down)
                f.releaseRequired = true;
            // Updated after the landing check, which needs last tick's airborne state.
            f.wasAirborne = !grounded;

            if (flying)
            {
                f.holdTime = 0f;
                // Level down fast by double-tap (second press within the tap window).
                if (pressed)
                {
                    float gap = now - f.lastPress;
                    f.lastPress = now;
                    // The same 0.06 s floor as the double tap rejects autorepeat here.
                    if (gap >= 0.06f && gap <= Tuning.FlightTapWindow.Value
                        && now - f.lastToggle > 0.35f)
                    {
                        Plugin.Log.LogInfo("PAIN_FLIGHT double tap off gap=" + gap.ToString("0.000"));
                        PainFlight.Toggle(characterBody);
                        f.lastPress = -9f;
                        f.releaseRequired = true;   // the post-toggle hold mustn't re-toggle
                    }
                }
                jumpInputReceived = false;
                return;
            }

            if (pressed)
            {
                f.holdTime = 0f;
                f.lastPress = now;
            }

            // Out of jumps: a fresh press right at the airborne start level-toggles
            // (skips the hold).
            if (pressed && !f.releaseRequired && !grounded
                && characterMotor.jumpCount >= characterBody.maxJumpCount
                && now - f.lastToggle > 0.35f)
            {
                Plugin.Log.LogInfo("PAIN_FLIGHT levitate (press with no jumps left) jumps="
                    + characterMotor.jumpCount + "/" + characterBody.maxJumpCount);
                PainFlight.Toggle(characterBody);
                f.lastPress = -9f;
                f.holdTime = 0f;
                jumpInputReceived = false;
                return;
            }

            // The whole held duration counts toward the level-toggle; jumps still
            // process while accumulating (ProcessJump is not blocked here).
            if (down && !f.releaseRequired)
                f.holdTime += Time.fixedDeltaTime;

            // Time held on the ground still accumulates, so the toggle can fire right after
            // leaving the ground.
            if (down && !f.releaseRequired && !grounded
                && f.holdTime >= PainFlight.HoldSeconds
                && now - f.lastToggle > 0.35f)
            {
                Plugin.Log.LogInfo("PAIN_FLIGHT levitate (hold) held=" + f.holdTime.ToString("0.00")
                    + " jumps=" + characterMotor.jumpCount + "/" + characterBody.maxJumpCount);
                PainFlight.Toggle(characterBody);
                f.lastPress = -9f;
                f.holdTime = 0f;
                jumpInputReceived = false;
                return;
            }

            if (pressed)
                PainFlight.Trace?.Invoke("FLIGHT press -> jump jumps=" + characterMotor.jumpCount
                    + "/" + characterBody.maxJumpCount + " grounded=" + grounded + " t=" + now.ToString("0.00"));
            // No toggle happened, so the press is handled as a normal jump.
            base.ProcessJump();
        }

        // While flying, steering comes from PainFlight, reduced while the
        // spell slow is active.
        public override void HandleMovements()
        {
            // The base runs first so the flight steering below overwrites its moveDirection.
            base.HandleMovements();
            if (isAuthority && characterMotor && inputBank && PainFlight.Flying(characterBody))
            {
                Vector3 mv = PainFlight.Steer(characterBody, inputBank);
                if (ComboSlow.Active(characterBody))
                    mv *= Mathf.Clamp(Tuning.M1MoveFraction.Value + 0.2f, 0.2f, 1f);
                characterMotor.moveDirection = mv;
            }
        }
    }
}
