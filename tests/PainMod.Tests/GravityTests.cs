/*
 * Drives Pain's gravity skills through real key input and checks what they do to beetles spawned
 * around him. Each test calls Game.Start, which clears the previous stage and spawns Pain facing
 * +z. It then places beetles, lets them run for 0.3 s, and presses keys with Game.Hold or
 * Press/Release while Game.Step advances time. The length of a hold picks the skill level: 0.1 s
 * is a tap, while ShinraL2Time or ShinraL3Time plus 0.1 s reaches level 2 or 3. Results are read
 * from buffs, positions, Game.Log lines and Game.DamageTo; with crit zeroed, damage is a Tuning
 * coefficient times pain.damage.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Xunit;

namespace PainMod.Tests
{
    /// <summary>M2 Shinra Tensei with the launches PainGravity flies, and Shift Bansho Ten'in with
    /// the M1 impale it sets up, all from the keys.</summary>
    public class GravityTests
    {
        [Fact]
        public void ShinraTapLaunchesTheFocusedBeetleWhichTumblesAndBowlsTheOneBehind()
        {
            CharacterBody pain = Game.Start();
            // The focused beetle sits 4 m down the aim line; the second is 9 m out and 0.5 m to
            // the side, so the launched one flies into it.
            CharacterBody focused = Game.Beetle(new Vector3(0f, 0f, 4f));
            CharacterBody behind = Game.Beetle(new Vector3(0.5f, 0f, 9f));
            Game.Step(0.3f);
            Transform model = focused.modelLocator.modelTransform;
            // The model's resting local rotation is the reference for the tumble: more than 5°
            // away during flight, back within 0.1° once Launched has worn off.
            Quaternion rest = model.localRotation;
            // Aims from Pain's aim origin at the beetle's core so that this beetle is the one in
            // the crosshair.
            Game.Aim(focused.corePosition - pain.inputBank.aimOrigin);
            Game.Hold(KeyCode.Mouse1, 0.1f);
            Game.Step(0.2f);
            Assert.True(focused.HasBuff(PainBuffs.Launched));
            Assert.True(Quaternion.Angle(model.localRotation, rest) > 5f, "no tumble");
            // It started at z = 4, so passing z = 8 means it was thrown at least 4 m forward, up
            // to the second beetle's row at z = 9.
            Assert.True(focused.transform.position.z > 8f, "at " + focused.transform.position);
            Game.Step(2f);
            Assert.False(focused.HasBuff(PainBuffs.Launched));
            Assert.True(Quaternion.Angle(model.localRotation, rest) < 0.1f);
            // The totals are exact: the focused beetle took only the level 1 Shinra hit and the
            // one behind only the bowling hit, so a tap damages nothing but its focus.
            Assert.Equal(Tuning.ShinraL1Damage.Value * pain.damage, Game.DamageTo(focused), 2);
            Assert.Equal(Tuning.BowlDamage.Value * pain.damage, Game.DamageTo(behind), 2);
            // The collision pushed the second beetle from z = 9 to beyond z = 15.
            Assert.True(behind.transform.position.z > 15f, "bowled to " + behind.transform.position);
        }

        [Fact]
        public void ShinraLaunchIntoAWallDealsImpactDamage()
        {
            CharacterBody pain = Game.Start();
            // The wall is 10 m wide, 6 m high and 1 m thick, centred at z = 10, so its near face
            // is at z = 9.5, straight down Pain's default +z aim.
            GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.layer = LayerIndex.world.intVal;
            wall.transform.position = new Vector3(0f, 3f, 10f);
            wall.transform.localScale = new Vector3(10f, 6f, 1f);
            CharacterBody beetle = Game.Beetle(new Vector3(0f, 0f, 5f));
            Game.Step(0.3f);
            // There is no Aim call because the beetle at z = 5 already lies on Start's +z aim
            // line.
            Game.Hold(KeyCode.Mouse1, 0.1f);
            Game.Step(1f);
            Assert.True(Game.Logged("PAIN_WALL impact M2.1 BeetleBody"));
            // Far above ImpactSpeed the full impact lands, scaled by level 1's impact coefficient.
            Assert.Equal((Tuning.ShinraL1Damage.Value + Tuning.ImpactDamage.Value * 1.2f) * pain.damage, Game.DamageTo(beetle), 2);
            // Ending short of the near face at z = 9.5 shows that the wall stopped the beetle.
            Assert.True(beetle.transform.position.z < 9.5f, "through the wall to " + beetle.transform.position);
        }

        [Fact]
        public void ShinraHeldToLevel2HitsTheSectorWithFalloff()
        {
            CharacterBody pain = Game.Start();
            // Three beetles lie ahead at growing distances (4, about 12.4 and about 20.4 m) and a
            // little off the axis, plus one 8 m behind Pain.
            CharacterBody near = Game.Beetle(new Vector3(0f, 0f, 4f));
            CharacterBody mid = Game.Beetle(new Vector3(3f, 0f, 12f));
            CharacterBody far = Game.Beetle(new Vector3(-4f, 0f, 20f));
            CharacterBody back = Game.Beetle(new Vector3(0f, 0f, -8f));
            Game.Step(0.3f);
            Game.Hold(KeyCode.Mouse1, Tuning.ShinraL2Time.Value + 0.1f);
            Game.Step(0.3f);
            Assert.True(Game.Logged("PAIN_SHINRA release level=2"));
            float full = Tuning.ShinraL2Damage.Value * pain.damage;
            // The chained ranges make damage fall with distance by more than 1 per step (far < mid
            // − 1 < near − 1), yet never below 65% of the full level 2 damage.
            Assert.InRange(Game.DamageTo(far), full * 0.65f, Game.DamageTo(mid) - 1f);
            Assert.InRange(Game.DamageTo(mid), full * 0.65f, Game.DamageTo(near) - 1f);
            Assert.InRange(Game.DamageTo(near), full * 0.65f, full);
            // The beetle behind Pain is outside the sector, so it takes nothing.
            Assert.Equal(0f, Game.DamageTo(back));
            Assert.True(near.HasBuff(PainBuffs.Launched) && mid.HasBuff(PainBuffs.Launched) && far.HasBuff(PainBuffs.Launched));
        }

        [Fact]
        public void ShinraHeldToLevel3SendsAFrontThroughTheSector()
        {
            var faults = new List<string>();
            // Collects Unity errors and exceptions. The handler is attached only after setup and
            // removed in finally, so it counts just what the level 3 release logs and cannot
            // outlive this test.
            Application.LogCallback log = (text, stack, type) => { if (type == LogType.Exception || type == LogType.Error) faults.Add(text); };
            CharacterBody pain = Game.Start();
            CharacterBody near = Game.Beetle(new Vector3(0f, 0f, 4f));
            // This beetle is about 33 m away and some 25° off the aim, far enough that the front
            // has not reached it 0.15 s after release.
            CharacterBody far = Game.Beetle(new Vector3(-14f, 0f, 30f));
            CharacterBody back = Game.Beetle(new Vector3(0f, 0f, -8f));
            Game.Step(0.3f);
            Application.logMessageReceived += log;
            try
            {
                Game.Hold(KeyCode.Mouse1, Tuning.ShinraL3Time.Value + 0.1f);
                Game.Step(0.15f);
                Assert.True(Game.Logged("PAIN_FRONT directional"));
                // Zero damage here, with the hit arriving later, shows that the front travels
                // outward over time instead of striking everything at once.
                Assert.Equal(0f, Game.DamageTo(far));
                Game.Step(2f);
            }
            finally { Application.logMessageReceived -= log; }
            Assert.Empty(faults);
            // The two hits are the near and far beetles; the one behind stays out of the sector.
            Assert.True(Game.Logged("PAIN_FRONT sector done hits=2"));
            float full = Tuning.ShinraL3Damage.Value * pain.damage;
            // Damage falls with distance: the near beetle keeps at least 90% of the full level 3
            // damage, the far one gets 65 to 80%.
            Assert.InRange(Game.DamageTo(near), full * 0.9f, full);
            Assert.InRange(Game.DamageTo(far), full * 0.65f, full * 0.8f);
            Assert.Equal(0f, Game.DamageTo(back));
        }

        [Fact]
        public void BanshoTapSuspendsTheAimedBeetleInFrontAndM1ImpalesIt()
        {
            CharacterBody pain = Game.Start();
            // The beetle starts 20 m ahead on the default aim line.
            CharacterBody beetle = Game.Beetle(new Vector3(0f, 0f, 20f));
            Game.Step(0.3f);
            // Press and Release are split, rather than a Hold, so the target's Highlight can be
            // checked while Shift is still down and again after.
            Game.Press(KeyCode.LeftShift);
            Game.Step(0.1f);
            Assert.True(beetle.modelLocator.modelTransform.GetComponentInChildren<Highlight>());
            Game.Release(KeyCode.LeftShift);
            Game.Step(1f);
            Assert.False(beetle.modelLocator.modelTransform.GetComponentInChildren<Highlight>());
            Vector3 ahead = beetle.corePosition - pain.corePosition;
            // The beetle was pulled from 20 m to within 5 m of Pain and is still more than 1 m in
            // front of him along z.
            Assert.True(ahead.z > 1f && ahead.magnitude < 5f, "held at " + ahead);
            Assert.True(beetle.HasBuff(PainBuffs.Suspended));
            // Bansho's own pull deals exactly BanshoDamage, before any M1.
            Assert.Equal(Tuning.BanshoDamage.Value * pain.damage, Game.DamageTo(beetle), 2);
            Game.Hold(KeyCode.Mouse0, 0.1f);
            Game.Step(0.5f);
            Assert.True(Game.Logged("PAIN_IMPALE carry BeetleBody"));
            // The M1 tap adds exactly M1Impale on top of the Bansho hit.
            Assert.Equal((Tuning.BanshoDamage.Value + Tuning.M1Impale.Value) * pain.damage, Game.DamageTo(beetle), 2);
            // Carried past the end of Bansho's own hold.
            Game.Step(1f);
            Assert.True(beetle.HasBuff(PainBuffs.Suspended));
            Assert.True(Vector3.Distance(beetle.corePosition, pain.corePosition) < 5f);
        }

        [Fact]
        public void BanshoHeldToLevel2PullsEveryBeetleAroundUnsuspended()
        {
            CharacterBody pain = Game.Start();
            // The beetles lie ahead, to the right and behind, so the level 2 pull is not limited
            // to the aim direction; they start about 12, 10.4 and 11.3 m away.
            var beetles = new[] { Game.Beetle(new Vector3(0f, 0f, 12f)), Game.Beetle(new Vector3(10f, 0f, 3f)), Game.Beetle(new Vector3(-8f, 0f, -8f)) };
            Game.Step(0.3f);
            // The level 2 hold for Bansho uses ShinraL2Time, the same threshold as Shinra's.
            Game.Hold(KeyCode.LeftShift, Tuning.ShinraL2Time.Value + 0.1f);
            Game.Step(0.1f);
            // 0.1 s after release every beetle is held by PainGravity, but none carries Suspended,
            // unlike the target of a tap.
            foreach (CharacterBody b in beetles)
                Assert.True(PainGravity.Held(b) && !b.HasBuff(PainBuffs.Suspended));
            Game.Step(1f);
            foreach (CharacterBody b in beetles)
            {
                // After another second each beetle has been brought within 5 m, is back on the
                // ground, and has taken exactly one BanshoDamage.
                Assert.True(Vector3.Distance(b.corePosition, pain.corePosition) < 5f, "left at " + b.corePosition);
                Assert.True(b.characterMotor.isGrounded);
                Assert.Equal(Tuning.BanshoDamage.Value * pain.damage, Game.DamageTo(b), 2);
            }
        }

        [Fact]
        public void BanshoWithNothingToPullGivesItsStockBack()
        {
            CharacterBody pain = Game.Start();
            // The only beetle is 20 m behind Pain's +z aim, so the tap finds no target.
            Game.Beetle(new Vector3(0f, 0f, -20f));
            Game.Hold(KeyCode.LeftShift, 0.1f);
            Game.Step(0.2f);
            Assert.True(Game.Logged("PAIN_BANSHO single targets=0"));
            // A stock of 1 after the skill was used means the charge spent on the empty pull was
            // returned.
            Assert.Equal(1, pain.skillLocator.utility.stock);
        }
    }
}
