/*
 * Drives the Chibaku skill end to end through the Game harness: each test starts Pain, places
 * beetles, aims, taps R and steps simulated time, then checks the satellite found through
 * ChibakuEvent.For, PainGravity's capture state, damage totals from Game.DamageTo and the log. The
 * first test follows one cast from its flight to the target point through capture and ticking
 * damage, then a recast crush, the push-away and the satellite's removal, while listening to the
 * engine log for exceptions. The second checks that capture stops at the cylinder's edge, that a
 * recast too soon after settling does nothing, and that the satellite compresses on its own when
 * its time runs out.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Xunit;

namespace PainMod.Tests
{
    public class ChibakuTests
    {
        [Fact]
        public void SatelliteCapturesAndTicksThenRecastCrushesAndReleasesTheSurvivor()
        {
            CharacterBody pain = Game.Start();
            // The satellite's look (rocks, shell, crush effects) runs in LateUpdate; an exception
            // there reaches only the engine's log.
            var errors = new List<string>();
            Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Exception) errors.Add(text); };
            Application.logMessageReceived += onLog;
            CharacterBody beetle = Game.Beetle(new Vector3(3f, 0f, 30f));
            CharacterBody tough = Game.Beetle(new Vector3(-5f, 0f, 36f));
            tough.baseMaxHealth = 5000f;
            // Raising the base health and recalculating keeps this beetle alive through the ticks
            // and the crush, so its damage can be summed and its release watched afterwards.
            tough.RecalculateStats();
            // A shallow aim that meets the ground about 32 m ahead, inside the 24 to 44 m band.
            Game.Aim(new Vector3(0f, -0.045f, 1f));
            // With the clips in his model, the cast and the compress play their gestures.
            CharVisual look = CharVisual.Find(pain);
            foreach (string clip in new[] { "nut0", "skl1_s" }) look.Anim.AddClip(new AnimationClip(), clip);
            Game.Hold(KeyCode.R, 0.1f);
            // The Gest clip shows which gesture started, so this checks that the cast played
            // "nut0" and, at the recast, that the compress played "skl1_s".
            Assert.Equal("nut0", look.Gest?.clip);
            Game.Step(0.5f);
            Ray aim = new Ray(pain.inputBank.aimOrigin, pain.inputBank.aimDirection);
            // Solves origin.y + t·direction.y = 0 for t, which gives the point where the aim meets
            // flat ground at y = 0; the satellite's destination should lie ChibakuHeight straight
            // above it.
            Vector3 cast = aim.GetPoint(aim.origin.y / -aim.direction.y);
            ChibakuSatellite s = ChibakuEvent.For(pain);
            // Unity objects convert to bool as "exists and is not destroyed", so this passes while
            // the satellite lives, and the Assert.False(s) near the end passes once it has been
            // destroyed.
            Assert.True(s);
            Assert.Same(pain, s.owner);
            Assert.True(Vector3.Distance(cast + Vector3.up * Tuning.ChibakuHeight.Value, s.to) < 0.5f, "to " + s.to + " cast " + cast);

            Game.Step(4f);
            Assert.True(s.transform.position == s.to);
            Assert.True(PainGravity.Captured(beetle) && PainGravity.Captured(tough));
            Assert.True(beetle.corePosition.y > 5f, "held at " + beetle.corePosition);
            float ticked = Game.DamageTo(tough);
            // This is a lower bound: two ticks at half strength. For example, a tick value of 1
            // and a Pain damage of 12 need at least 2 × 1 × 0.5 × 12 = 12 damage.
            Assert.True(ticked >= 2f * Tuning.ChibakuTickDamage.Value * 0.5f * pain.damage, "ticks " + ticked);

            Game.Hold(KeyCode.R, 0.1f);
            Assert.Equal("skl1_s", look.Gest?.clip);
            Game.Step(0.8f);
            Assert.True(s.compressAt >= 0f);
            Assert.False(beetle.healthComponent.alive);
            // The ticks recorded before the recast are subtracted, so what remains is the crush
            // and anything dealt since.
            float crush = Game.DamageTo(tough) - ticked;
            // Formation scales the crush from 40% at 0 to 100% at 1, and the 0.99 leaves room for
            // rounding. For example, a Formation of 0.5 expects at least 0.7 × crush × damage ×
            // 0.99.
            Assert.True(crush >= Tuning.ChibakuCrushDamage.Value * (0.4f + 0.6f * s.Formation) * pain.damage * 0.99f, "crush " + crush);
            Assert.False(PainGravity.Captured(tough));
            Assert.Equal(GravMode.Repel, PainGravity.Get(tough).mode);
            Vector3 d = tough.corePosition - s.transform.position;
            // Only the horizontal distance is measured, so a rise or fall from the release cannot
            // count as being pushed away.
            float before = new Vector2(d.x, d.z).magnitude;
            Game.Step(0.3f);
            d = tough.corePosition - s.transform.position;
            Assert.True(new Vector2(d.x, d.z).magnitude > before + 2f, "pushed from " + before + " to " + d);

            Game.Step(6f);
            Assert.False(s);
            Assert.Null(ChibakuEvent.For(pain));
            Application.logMessageReceived -= onLog;
            Assert.Empty(errors);
        }

        [Fact]
        public void OnlyBodiesInsideTheCylinderAreHeldAnEarlyRecastIsRefusedAndItCompressesByItself()
        {
            CharacterBody pain = Game.Start();
            CharacterBody near = Game.Beetle(new Vector3(0f, 0f, 60f));
            // This is 3 m beyond ChibakuRadius from the cast point, which the shared aim puts
            // about 32.4 m ahead, so it must stay outside the capture cylinder.
            CharacterBody far = Game.Beetle(new Vector3(0f, 0f, 32.4f + Tuning.ChibakuRadius.Value + 3f));
            Game.Aim(new Vector3(0f, -0.045f, 1f));
            Game.Hold(KeyCode.R, 0.1f);
            Game.Step(0.5f);
            ChibakuSatellite s = ChibakuEvent.For(pain);
            Game.Step(ChibakuSatellite.SettleTime + 0.3f);
            Assert.True(PainGravity.Captured(near));
            Assert.False(PainGravity.Captured(far));
            // This confirms that the recast below comes before SettleTime + ChibakuMinRecast, the
            // window in which a recast must be refused, so compressAt must stay negative.
            Assert.True(s.Age < ChibakuSatellite.SettleTime + Tuning.ChibakuMinRecast.Value);
            Game.Hold(KeyCode.R, 0.1f);
            Game.Step(0.5f);
            Assert.True(s.compressAt < 0f);

            // This is the age at which the satellite should compress unprompted. Stepping one
            // second past it leaves room to check that compressAt matches it to one decimal place.
            float end = ChibakuSatellite.SettleTime + Tuning.ChibakuMaxTime.Value + Tuning.ChibakuHoldTime.Value;
            Game.Step(end - s.Age + 1f);
            Assert.Equal(end, s.compressAt, 1);
            Assert.True(Game.Logged("PAIN_CHIBAKU crush formation=1.00"));
            // The body outside the cylinder took no damage from the ticks or the crush.
            Assert.Equal(0f, Game.DamageTo(far));
        }
    }
}
