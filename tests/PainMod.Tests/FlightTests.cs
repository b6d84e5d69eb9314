/*
 * Tests Pain's flight, his levitation ceiling, the Catastrophe and wall running through the Game
 * harness by pressing keys, stepping time and reading motor flags, positions, damage and log
 * lines. Holding Space in the air, or pressing it with no jumps left, starts levitation, and
 * holding LeftControl brings Pain down until he lands. A full Shinra charge while flying high and
 * aiming down is logged as a level 4 release and becomes the Catastrophe, which has its own
 * cooldown. FaceAWall builds a cube wall and walks Pain into it with W, then presses Space; both
 * wall tests start from the state it leaves.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Xunit;

namespace PainMod.Tests
{
    public class FlightTests
    {
        [Fact]
        public void HeldSpaceInTheAirLevitatesAndClimbsAndSprintBringsPainDownToLand()
        {
            CharacterBody pain = Game.Start();
            Game.Press(KeyCode.Space);
            Game.Step(1f);
            Assert.True(PainFlight.Flying(pain));
            Assert.True(pain.characterMotor.isFlying && !pain.characterMotor.useGravity);
            float y = pain.footPosition.y;
            Game.Step(0.5f);
            // Pain must rise more than 5 m in half a second, which shows that held Space climbs
            // and does not just hover.
            Assert.True(pain.footPosition.y > y + 5f, "rose " + (pain.footPosition.y - y));
            y = pain.footPosition.y;
            Game.Release(KeyCode.Space);
            Game.Press(KeyCode.LeftControl);
            Game.Step(1f);
            // Still holding LeftControl, he must drop more than 5 m in a second, and within
            // another 1.5 s he must touch down and get his normal gravity back.
            Assert.True(pain.footPosition.y < y - 5f, "still at " + pain.footPosition.y + " from " + y);
            Game.Step(1.5f);
            Assert.False(PainFlight.Flying(pain));
            Assert.True(pain.characterMotor.isGrounded && pain.characterMotor.useGravity && !pain.characterMotor.isFlying);
            Assert.True(Game.Logged("PAIN_FLIGHT land (sprint descend)"));
        }

        [Fact]
        public void APressWithNoJumpsLeftLevitatesAtOnceAndTheClimbStopsAtTheCeiling()
        {
            CharacterBody pain = Game.Start();
            // The first tap is the ordinary ground jump and does not levitate. The second press,
            // made in the air with the jump already spent, starts levitation on that step, as the
            // log line confirms.
            Game.Hold(KeyCode.Space, 0.1f);
            Game.Step(0.1f);
            Assert.False(PainFlight.Flying(pain));
            Game.Press(KeyCode.Space);
            Game.Step(0.1f);
            Assert.True(PainFlight.Flying(pain));
            Assert.True(Game.Logged("PAIN_FLIGHT levitate (press with no jumps left)"));
            float ceiling = Tuning.FlightMaxAltitude.Value;
            // Placing Pain 5 m under FlightMaxAltitude lets the climb reach the ceiling within the
            // next 1.5 s.
            pain.characterMotor.Motor.SetPosition(new Vector3(0f, ceiling - 5f, 0f));
            Game.Step(1.5f);
            float altitude = PainFlight.AltitudeAboveTerrain(pain.footPosition, 400f);
            Assert.InRange(altitude, ceiling - 0.5f, ceiling + 2f);
            Game.Step(0.5f);
            // Half a second later the altitude may not grow by more than 0.05, which shows that
            // the climb has stopped at the ceiling and not merely slowed.
            Assert.InRange(PainFlight.AltitudeAboveTerrain(pain.footPosition, 400f), altitude - 0.5f, altitude + 0.05f);
        }

        [Fact]
        public void AFullShinraChargeLevitatingHighAndAimingDownIsTheCatastropheWithItsCooldown()
        {
            CharacterBody pain = Game.Start();
            var errors = new List<string>();
            Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Exception || type == LogType.Error) errors.Add(text); };
            // Tuning values outlive this test, so the original cooldown is saved here and restored
            // in finally, even when an assertion fails.
            float cooldown = Tuning.CataCooldown.Value;
            Application.logMessageReceived += onLog;
            try
            {
                // A shorter Catastrophe cooldown, so its end comes within the test.
                Tuning.CataCooldown.Value = 12f;
                CharacterBody near = Game.Beetle(new Vector3(0f, 0f, 70f)), far = Game.Beetle(new Vector3(20f, 0f, 85f));
                foreach (CharacterBody b in new[] { near, far }) { b.baseMaxHealth = 5000f; b.RecalculateStats(); b.healthComponent.health = b.maxHealth; }
                Vector3 nearAt = near.transform.position, farAt = far.transform.position;
                // Alpha3 brings out the path actors, which the Catastrophe release is expected to
                // suppress, so that AnyLive turns false afterwards.
                Game.Hold(KeyCode.Alpha3, 0.1f);
                Assert.True(PathActors.AnyLive(pain));
                pain.characterMotor.Motor.SetPosition(new Vector3(0f, 80f, 0f));
                Game.Hold(KeyCode.Space, 0.4f);
                Assert.True(PainFlight.Flying(pain));
                // 50 degrees down: the aim meets the ground about 70 m ahead.
                Game.Aim(new Vector3(0f, -Mathf.Tan(50f * Mathf.Deg2Rad), 1f));
                // Holding just past ShinraL3Time charges fully; flying high with this downward
                // aim, the release is logged as level 4.
                Game.Hold(KeyCode.Mouse1, Tuning.ShinraL3Time.Value + 0.2f);
                Game.Step(1f);
                Assert.True(Game.Logged("PAIN_SHINRA release level=4"));
                Assert.True(SixPaths.For(pain).Suppressed);
                Assert.False(PathActors.AnyLive(pain));
                Game.Step(Tuning.CataExpand.Value);
                // After CataExpand seconds the front is done, and it must have hit exactly the two
                // beetles.
                Assert.True(Game.Log.Exists(l => l.Contains("PAIN_CATA front done") && l.EndsWith(" hits=2")));
                // The nearer beetle takes more damage than the farther one, and both take some.
                Assert.True(Game.DamageTo(near) > Game.DamageTo(far) && Game.DamageTo(far) > 0f);
                Assert.True(Vector3.Distance(near.transform.position, nearAt) > 10f, "near moved " + (near.transform.position - nearAt));
                // The far beetle sits to the +x side of the impact and farther along z, so it must
                // be thrown more than 10 m along x and more than 5 m along z.
                Assert.True(far.transform.position.x > farAt.x + 10f && far.transform.position.z > farAt.z + 5f, "far moved " + (far.transform.position - farAt));
                Assert.True(Catastrophe.CooldownLeft(pain) > 0f);

                // Shinra's own cooldown ends 6 s after the release; the Catastrophe's is 12 s.
                Game.Step(3.5f);
                // The same full charge, made while the Catastrophe's cooldown still runs, is only
                // a level 3 release, and the log must show that the Catastrophe was used just
                // once.
                Game.Hold(KeyCode.Mouse1, Tuning.ShinraL3Time.Value + 0.2f);
                Game.Step(0.1f);
                Assert.True(Game.Logged("PAIN_SHINRA release level=3"));
                Assert.Single(Game.Log.FindAll(l => l.Contains("PAIN_CATA used")));
                // Stepping just past the reported time left must make the Catastrophe available
                // again.
                Game.Step(Catastrophe.CooldownLeft(pain) + 0.1f);
                Assert.True(Catastrophe.Available(pain));
                Assert.Empty(errors);
            }
            finally
            {
                Application.logMessageReceived -= onLog;
                Tuning.CataCooldown.Value = cooldown;
            }
        }

        static WallRun FaceAWall(CharacterBody pain)
        {
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            // Its face is at z = 2 and its top at 10 m.
            wall.transform.position = new Vector3(0f, 5f, 12f);
            wall.transform.localScale = new Vector3(10f, 10f, 20f);
            // W walks Pain toward +z for half a second to reach the wall face, and Space then
            // attaches him to it.
            Game.Press(KeyCode.W);
            Game.Step(0.5f);
            Game.Press(KeyCode.Space);
            Game.Step(0.3f);
            return pain.GetComponent<WallRun>();
        }

        [Fact]
        public void SpaceAndWIntoAWallAttachPainWhoRunsUpTheFaceAndHopsOverTheLip()
        {
            CharacterBody pain = Game.Start();
            WallRun run = FaceAWall(pain);
            Assert.True(run.Running);
            float y = pain.footPosition.y;
            Game.Step(0.3f);
            Assert.True(run.Running);
            Assert.True(pain.footPosition.y > y + 2f, "climbed " + (pain.footPosition.y - y));
            // While running up, he stays pressed against the face, which is at z = 2.
            Assert.InRange(pain.transform.position.z, 1f, 2f);
            Game.Step(1.5f);
            Assert.False(run.Running);
            // Ending grounded above 9.9 m and past z = 2 means he went over the wall's top at 10
            // m, not back down its face.
            Assert.True(pain.characterMotor.isGrounded && pain.footPosition.y > 9.9f && pain.transform.position.z > 2f, "at " + pain.transform.position);
            // Space still held from the wall does not start a levitation on top.
            Assert.False(PainFlight.Flying(pain));
        }

        [Fact]
        public void PullingBackOffTheWallKicksPainAwayAndUp()
        {
            CharacterBody pain = Game.Start();
            WallRun run = FaceAWall(pain);
            Assert.True(run.Running);
            Game.Release(KeyCode.W);
            Game.Press(KeyCode.S);
            Game.Step(0.05f);
            Assert.False(run.Running);
            Vector3 v = pain.characterMotor.velocity;
            // The kick throws him back, away from the face (z < -6), and up (y > 6) at the same
            // time.
            Assert.True(v.z < -6f && v.y > 6f, "velocity " + v);
            Game.Step(0.5f);
            // With S still held, he does not attach to the wall again within the next half second.
            Assert.False(run.Running);
        }
    }
}
