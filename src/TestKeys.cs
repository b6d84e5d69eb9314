using RoR2;
using UnityEngine;

namespace PainMod
{
    /// <summary>
    /// Debug "Test keys", off by default: F5 forces the revival, F6 resets its once-per-run
    /// charge, F7 lifts Pain 75 m and starts levitating, F8 resets every Path cooldown. They act
    /// on the local player's Pain body; polled from Plugin.Update with the Path keys.
    /// </summary>
    public static class TestKeys
    {
        public static void Tick()
        {
            if (Tuning.TestKeys == null || !Tuning.TestKeys.Value) return;
            var lu = LocalUserManager.GetFirstLocalUser();
            CharacterBody body = lu != null ? lu.cachedBody : null;
            if (!Revival.IsPain(body) || !body.hasEffectiveAuthority) return;
            if (Input.GetKeyDown(KeyCode.F5)) Revival.Trigger(body, "test key F5");
            if (Input.GetKeyDown(KeyCode.F6))
            {
                RevivalCharge c = Revival.Charge(body);
                if (c) c.used = false;
                Plugin.Log.LogInfo("PAIN_TESTKEY F6 revival charge reset");
            }
            if (Input.GetKeyDown(KeyCode.F7))
            {
                // The wall run lets go first, so a held jump does not stick the body back to a wall.
                WallRun w = body.GetComponent<WallRun>();
                if (w) w.DetachForTeleport();
                body.characterMotor.Motor.SetPosition(body.transform.position + Vector3.up * 75f);
                if (!PainFlight.Flying(body)) PainFlight.Toggle(body);
                Plugin.Log.LogInfo("PAIN_TESTKEY F7 lifted to " + PainGravity.V(body.transform.position));
            }
            if (Input.GetKeyDown(KeyCode.F8))
            {
                SixPaths.For(body).ResetAll();
                Plugin.Log.LogInfo("PAIN_TESTKEY F8 Path cooldowns reset");
            }
        }
    }
}
