/*
 * Tests Pain's revival and death behaviour by driving a simulated game through the Game harness.
 * Each test starts a Pain body and usually spawns a beetle, then deals damage through the normal
 * HealthComponent path. It advances simulated time with Game.Step or held keys, and asserts on
 * components, state machines and lines in Game.Log. Together they cover the single revival charge,
 * shield-only hits, the death of a launched enemy, and debug keys gated by Tuning.TestKeys.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;

namespace PainMod.Tests
{
    public class RevivalTests
    {
        /// <summary>
        /// Sets only damage, attacker and hit position, so the hit takes the regular TakeDamage
        /// path with the attacker's object as its source.
        /// </summary>
        static void Hit(CharacterBody victim, CharacterBody by, float damage)
        {
            victim.healthComponent.TakeDamage(new DamageInfo { damage = damage, attacker = by.gameObject, position = victim.corePosition });
        }

        [Fact]
        public void ALethalHitRevivesPainOnceAndTheNextKillsHimAsARagdoll()
        {
            CharacterBody pain = Game.Start();
            CharacterBody beetle = Game.Beetle(new Vector3(0f, 0f, 4f));
            HealthComponent hc = pain.healthComponent;
            var errors = new List<string>();
            // Only Exception-level messages are collected. The handler is removed before errors
            // are checked, so the check covers the hit and the revival sequence, not the later
            // death.
            Application.LogCallback onLog = (text, stack, type) => { if (type == LogType.Exception) errors.Add(text); };
            Application.logMessageReceived += onLog;
            // The damage is far above any health pool, so without a revival the hit would kill.
            // The test expects Pain to stay alive at 1 health, checked to two decimal places.
            Hit(pain, beetle, 100000f);
            Assert.True(hc.alive);
            Assert.Equal(1f, hc.health, 2);
            Assert.True(pain.GetComponent<RevivalRunner>());
            Game.Step(0.5f);
            Assert.IsType<RevivalState>(EntityStateMachine.FindByCustomName(pain.gameObject, "Body").state);
            Assert.True(Game.Logged("PAIN_CHAMBER built"));
            // After 0.5 s and 4 s, 4.5 s have passed and a revival path actor owned by Pain must
            // be live. The next 3.6 s bring the total to 8.1 s, when restoration must have been
            // logged.
            Game.Step(4f);
            Assert.Contains(PathActors.Live, a => a && a.revival && a.owner == pain);
            Game.Step(3.6f);
            Assert.True(Game.Logged("PAIN_REVIVAL restored"));
            // The lower bound is the revive fraction times full health, with up to 1 extra
            // allowed: with a fraction of 0.5 and fullHealth 120, health must be 60 through 61.
            Assert.InRange(hc.health, Tuning.ReviveHealth.Value * hc.fullHealth, Tuning.ReviveHealth.Value * hc.fullHealth + 1f);
            Assert.True(Game.Logged("PAIN_EYESHOT"));
            Application.logMessageReceived -= onLog;
            Assert.Empty(errors);
            // "PAIN_CHAMBER built" from the earlier check does not match this pattern, because
            // "built" is not "build". Only lines starting with build, rocks or detail are ruled
            // out.
            Assert.DoesNotContain(Game.Log, l => Regex.IsMatch(l, "^PAIN_CHAMBER (build|rocks|detail)"));

            // Waits half a second past the post-revival protection window so the next hit lands,
            // and the used charge means it kills.
            Game.Step(Tuning.ReviveProtect.Value + 0.5f);
            // The visual is taken while Pain is alive so that the same instance can be checked
            // once the death state has run.
            CharVisual visual = CharVisual.Find(pain);
            Hit(pain, beetle, 100000f);
            Assert.False(hc.alive);
            Game.Step(0.2f);
            Assert.IsType<PainDeath>(pain.GetComponent<CharacterDeathBehavior>().deathStateMachine.state);
            Assert.Null(visual.Presentation.parent);
            Assert.True(visual.Bone("pelvis").GetComponent<Rigidbody>());
        }

        [Fact]
        public void AHitThatOnlyDrainsShieldAtOneHealthDoesNotRevive()
        {
            CharacterBody pain = Game.Start();
            CharacterBody beetle = Game.Beetle(new Vector3(0f, 0f, 4f));
            HealthComponent hc = pain.healthComponent;
            // With 1 health and 20 shield, a 5-damage hit only drains shield, leaving it between 0
            // and 20. That must neither start a revival nor spend the charge, while the following
            // 100-damage hit must still revive.
            hc.Networkhealth = 1f;
            hc.shield = 20f;
            Hit(pain, beetle, 5f);
            Assert.True(hc.shield < 20f && hc.shield > 0f);
            Assert.False(pain.GetComponent<RevivalRunner>());
            Assert.False(Revival.Charge(pain).used);
            Hit(pain, beetle, 100f);
            Assert.True(hc.alive);
            Assert.True(pain.GetComponent<RevivalRunner>());
        }

        [Fact]
        public void ABeetleKilledWhileLaunchedHasItsDeathEnsured()
        {
            CharacterBody pain = Game.Start();
            CharacterBody beetle = Game.Beetle(new Vector3(0f, 0f, 3f));
            Game.Step(0.3f);
            // Aims from Pain's aim origin at the beetle 3 units away. Holding Mouse1 for 0.3 s
            // must put the beetle under repel gravity.
            Game.Aim(beetle.corePosition - pain.inputBank.aimOrigin);
            Game.Hold(KeyCode.Mouse1, 0.3f);
            Game.Step(0.1f);
            PainGravity g = PainGravity.Get(beetle);
            Assert.True(g && g.enabled && g.mode == GravMode.Repel);
            Hit(beetle, pain, 100000f);
            // Right after the kill, the beetle's gravity must be switched off or have no mode.
            Assert.False(g.enabled && g.mode != GravMode.None);
            Game.Step(0.3f);
            Assert.True(Game.Logged("PAIN_DEATH Beetle"), string.Join("\n", Game.Log));
        }

        [Fact]
        public void TestKeysActOnPainOnlyWhileTheEntryIsOn()
        {
            CharacterBody pain = Game.Start();
            SixPaths paths = SixPaths.For(pain);
            Game.Hold(KeyCode.Alpha1, 0.05f);
            Assert.False(paths.Ready(PathId.Asura));
            Game.Hold(KeyCode.F8, 0.05f);
            Game.Hold(KeyCode.F5, 0.05f);
            Assert.False(paths.Ready(PathId.Asura));
            Assert.False(Revival.Charge(pain).used);
            // The finally block turns the entry back off even when an assertion fails, so other
            // tests run with the test keys disabled.
            try
            {
                Tuning.TestKeys.Value = true;
                Game.Hold(KeyCode.F8, 0.05f);
                Assert.True(paths.Ready(PathId.Asura));
                Game.Hold(KeyCode.F5, 0.05f);
                Assert.True(pain.GetComponent<RevivalRunner>() && Revival.Charge(pain).used);
                Game.Hold(KeyCode.F6, 0.05f);
                Assert.False(Revival.Charge(pain).used);
                Game.Hold(KeyCode.F7, 0.05f);
                // F7 must lift Pain's feet to a height from 74 to 77, and one more step must leave
                // him flying.
                Assert.InRange(pain.footPosition.y, 74f, 77f);
                Game.Step(0.1f);
                Assert.True(PainFlight.Flying(pain));
            }
            finally { Tuning.TestKeys.Value = false; }
        }
    }
}
