/*
 * Exercises the Paths that Pain deploys: X steps the selected Path, C deploys the selected one at
 * the crosshair, and keys 1 to 5 deploy Asura, Animal, Preta, Human and Naraka directly. Live
 * finds the owner's live actor of one kind in PathActors.Live, and Tough raises a beetle's base
 * health to 5000 so it survives a Path's full work. Each test deploys with Game.Hold and lets
 * Game.Step run the actor. It then reads actors, buffs, AI targets, log lines and damage reports,
 * with expected damage a Tuning coefficient times pain.damage.
 */
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace PainMod.Tests
{
    public class PathTests
    {
        static PathActor Live(ActorKind kind, CharacterBody owner)
        {
            // The a && check drops entries that Unity has destroyed, and FirstOrDefault gives null
            // when nothing matches, which Assert.True and Assert.False read as absent.
            return PathActors.Live.FirstOrDefault(a => a && a.Kind == kind && a.owner == owner);
        }

        /// <summary>A beetle that outlives a Path's whole work.</summary>
        static CharacterBody Tough(Vector3 at)
        {
            CharacterBody beetle = Game.Beetle(at);
            // RecalculateStats turns the raised base into the beetle's actual maximum health.
            beetle.baseMaxHealth = 5000f;
            beetle.RecalculateStats();
            return beetle;
        }

        [Fact]
        public void XSelectsTheNextPathAndCDeploysItAtTheCursorWithItsCooldown()
        {
            CharacterBody pain = Game.Start();
            SixPaths paths = SixPaths.For(pain);
            Assert.Equal(PathId.Asura, paths.Selected);
            Game.Hold(KeyCode.X, 0.1f);
            Assert.Equal(PathId.Animal, paths.Selected);
            Vector3 dir = new Vector3(0f, -0.25f, 1f).normalized;
            Game.Aim(dir);
            Game.Step(0.1f);
            // The cursor is where the aim ray meets the ground plane y = 0, at t = -o.y / dir.y.
            // dir is about (0, -0.243, 0.970), so with o.y = 2, for example, the ray runs about
            // 8.25 m and the cursor lands some 8 m ahead.
            Vector3 o = pain.inputBank.aimOrigin, cursor = o + dir * (-o.y / dir.y);
            Game.Hold(KeyCode.C, 0.1f);
            Game.Step(0.1f);
            PathActor animal = Live(ActorKind.Animal, pain);
            Assert.True(animal);
            // The Animal actor must stand within 0.1 m of that ground point.
            Assert.True((animal.transform.position - cursor).magnitude < 0.1f, animal.transform.position + " " + cursor);
            // Precision 0 compares both values rounded to whole numbers, so the cooldown has only
            // just started.
            Assert.Equal(SixPaths.BaseCooldown(PathId.Animal), paths.Remaining(PathId.Animal), 0);
            // A second C while Animal is cooling down must deploy nothing; Preta, the Path after
            // it in key order, stays absent.
            Game.Hold(KeyCode.C, 0.1f);
            Game.Step(0.2f);
            Assert.False(Live(ActorKind.Preta, pain));
            // With the crosshair on a beetle, the beetle is the deployed Path's target.
            CharacterBody beetle = Tough(new Vector3(3f, 0f, 11f));
            // Key 4 deploys Human whatever is selected, and the spawn log names the aimed beetle
            // as its target.
            Game.Aim(beetle.corePosition - pain.inputBank.aimOrigin);
            Game.Hold(KeyCode.Alpha4, 0.1f);
            Game.Step(0.1f);
            Assert.Contains(Game.Log, l => l.StartsWith("PAIN_PATHS spawned Human") && l.EndsWith("target=BeetleBody"));
        }

        [Fact]
        public void Key5DeploysNarakaAndKeysAreRefusedOnCooldownAndUnderSuppression()
        {
            CharacterBody pain = Game.Start();
            Game.Hold(KeyCode.Alpha5, 0.1f);
            Game.Step(0.1f);
            Assert.True(Live(ActorKind.Naraka, pain));
            Assert.True(Game.Logged("PAIN_PATHKEY deploy 5=Naraka"));
            // 0.3 s later Naraka is still cooling down, so key 5 is refused and the log gives the
            // reason.
            Game.Step(0.3f);
            Game.Hold(KeyCode.Alpha5, 0.1f);
            Assert.True(Game.Logged("PAIN_PATHKEY ignored 5=Naraka (on cooldown"));
            // A 9 s suppression blocks both the direct key and C, and the log gives that reason.
            SixPaths.For(pain).Suppress(9f);
            Game.Hold(KeyCode.Alpha1, 0.1f);
            Game.Hold(KeyCode.C, 0.1f);
            Game.Step(0.2f);
            Assert.True(Game.Logged("PAIN_PATHKEY ignored 1=Asura (Paths suppressed"));
            // Exactly one live actor remains, the first Naraka, so none of the refused keys
            // deployed anything.
            Assert.Single(PathActors.Live, a => a);
        }

        [Fact]
        public void APathGivesABeetleInSightAndRangeASharedVisionMark()
        {
            CharacterBody pain = Game.Start();
            // The near beetle is about 13.4 m away and the far one 60 m; key 3 deploys a Preta.
            CharacterBody near = Game.Beetle(new Vector3(-6f, 0f, 12f)), far = Game.Beetle(new Vector3(0f, 0f, 60f));
            Game.Hold(KeyCode.Alpha3, 0.1f);
            Game.Step(0.5f);
            // A mark is an active transform named PainVisionDot within 1 m of the beetle's core.
            bool Marked(CharacterBody b) => Object.FindObjectsOfType<Transform>().Any(t => t.name == "PainVisionDot"
                && t.gameObject.activeInHierarchy && (t.position - b.corePosition).magnitude < 1f);
            Assert.True(Marked(near));
            Assert.False(Marked(far));
        }

        [Fact]
        public void AsuraSawsAPulledBeetleFiresMissilesAtItThenItsBeam()
        {
            CharacterBody pain = Game.Start();
            CharacterBody beetle = Tough(new Vector3(4f, 0f, 12f));
            // Asura is deployed toward (1, 0, 7), near the beetle at (4, 0, 12) but not on it.
            Game.Aim(new Vector3(1f, 0f, 7f) - pain.inputBank.aimOrigin);
            Game.Hold(KeyCode.Alpha1, 0.1f);
            Game.Step(1.3f);
            // The saw takes the beetle as soon as Bansho starts pulling it, then hands it on to Pain.
            Game.Aim(beetle.corePosition - pain.inputBank.aimOrigin);
            Game.Hold(KeyCode.LeftShift, 0.1f);
            Game.Step(1.1f);
            // Six saw hits are logged when the saw lets the beetle go.
            Assert.True(Game.Logged("PAIN_PATHS asura releases BeetleBody hits=6"));
            Game.Step(0.5f);
            // Half a second later the pull has brought the beetle to within 5 m of Pain.
            Assert.True((beetle.transform.position - pain.transform.position).magnitude < 5f, beetle.transform.position + "");
            Game.Step(2.3f);
            // The total is at least the six saw hits plus the final beam; it is checked with >=
            // because Bansho and missile hits add to the sum.
            Assert.True(Game.DamageTo(beetle) >= (6f * Tuning.AsuraSawDamage.Value + Tuning.AsuraFinalDamage.Value) * pain.damage);
            // One hit must be credited to Pain with exactly AsuraMissileDamage, which is the
            // missile.
            Assert.Contains(Game.Hits, h => h.victimBody == beetle && h.attackerBody == pain
                && Mathf.Abs(h.damageDealt - Tuning.AsuraMissileDamage.Value * pain.damage) < 0.01f);
        }

        [Fact]
        public void AnimalsDogBitesABeetleAndSplitsOffAPupForTheRestOfItsLife()
        {
            CharacterBody pain = Game.Start();
            CharacterBody beetle = Tough(new Vector3(-4f, 0f, 14f));
            Game.Hold(KeyCode.Alpha2, 0.1f);
            Game.Step(2f);
            // Key 2 deploys Animal, whose Dog has bitten the beetle within 2 s.
            PathActor dog = Live(ActorKind.Dog, pain);
            Assert.True(dog);
            Assert.True(Game.DamageTo(beetle) >= Tuning.DogBiteDamage.Value * pain.damage);
            Game.Step(3f);
            // After 3 s more the Animal actor itself is gone, while the pup split off this dog is
            // still live.
            Assert.False(Live(ActorKind.Animal, pain));
            PathActor pup = PathActors.Live.FirstOrDefault(a => a && a.parentDog == dog);
            Assert.True(pup);
            // The pup lives for what was left of the dog's life at its birth: with a 10 s dog and
            // a pup born 4 s after it, 10 − 4 = 6 s, checked to one decimal.
            Assert.Equal(dog.duration - (pup.born - dog.born), pup.duration, 1);
        }

        [Fact]
        public void PretasGuardTauntsABeetleAndAbsorbsItsProjectileIntoBarrier()
        {
            CharacterBody pain = Game.Start();
            CharacterBody beetle = Game.Beetle(new Vector3(-4f, 0f, 14f));
            Game.Hold(KeyCode.Alpha3, 0.1f);
            Game.Step(1.6f);
            PathActor preta = Live(ActorKind.Preta, pain);
            BaseAI ai = beetle.master.GetComponent<BaseAI>();
            // The taunt makes the beetle's AI target an object whose PretaGuardLink points back to
            // this Preta.
            Assert.True(ai.currentEnemy.gameObject && ai.currentEnemy.gameObject.GetComponent<PretaGuardLink>().Actor == preta);
            // A missile owned by the beetle is fired 1.2 m above the Preta with 10 damage.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Projectiles/MissileProjectile"),
                position = preta.transform.position + Vector3.up * 1.2f, rotation = Quaternion.identity,
                owner = beetle.gameObject, damage = 10f,
            });
            Game.Step(0.1f);
            // Within 0.1 s no projectile of any kind remains and Pain holds barrier, so the
            // missile was absorbed instead of left flying.
            Assert.Empty(InstanceTracker.GetInstancesList<ProjectileController>());
            Assert.True(pain.healthComponent.barrier > 0f);
        }

        [Fact]
        public void HumanExecutesAWeakBeetleAndDrainsAndSlowsAFullOne()
        {
            CharacterBody pain = Game.Start();
            CharacterBody weak = Tough(new Vector3(-4f, 0f, 10f));
            // The beetle is set to 20% of its full health so that Human treats it as weak.
            weak.healthComponent.health = weak.healthComponent.fullHealth * 0.2f;
            Game.Hold(KeyCode.Alpha4, 0.1f);
            // The soul drawn out is a mesh baked from the beetle's, and it goes with the effect.
            Mesh soul = null;
            // Polls in up to 40 steps of 0.1 s for the soul effect and takes the mesh of its first
            // MeshFilter; Unity's null check on soul ends the loop once the mesh is found, and
            // later shows it has been destroyed.
            for (int i = 0; i < 40 && !soul; i++)
            {
                Game.Step(0.1f);
                SoulFxC fx = Object.FindObjectsOfType<SoulFxC>().FirstOrDefault();
                if (fx) soul = fx.GetComponentInChildren<MeshFilter>().sharedMesh;
            }
            Assert.True(soul);
            Game.Step(4f);
            Assert.False(weak.healthComponent.alive);
            Assert.False(soul);

            // A second Start clears the stage for the full-health case.
            pain = Game.Start();
            CharacterBody full = Tough(new Vector3(-4f, 0f, 10f));
            Game.Hold(KeyCode.Alpha4, 0.1f);
            Game.Step(3.2f);
            // A full-health beetle is not executed: it takes at least HumanDamage and carries
            // Slow80.
            Assert.True(Game.DamageTo(full) >= Tuning.HumanDamage.Value * pain.damage);
            Assert.True(full.HasBuff(RoR2Content.Buffs.Slow80));
        }

        [Fact]
        public void NarakaPullsThreeBeetlesTicksThemAndClosesItsJaws()
        {
            CharacterBody pain = Game.Start();
            // Four tough beetles stand 3 m apart at x = −6, −3, 0 and 3, 12 m ahead; Naraka must
            // catch only three of them.
            CharacterBody[] beetles = Enumerable.Range(0, 4).Select(i => Tough(new Vector3(-6f + 3f * i, 0f, 12f))).ToArray();
            Game.Hold(KeyCode.Alpha5, 0.1f);
            Game.Step(4.7f);
            Vector3 at = Live(ActorKind.Naraka, pain).transform.position;
            float d = pain.damage * Tuning.NarakaDamage.Value;
            // Exactly three beetles took more than three times NarakaDamage and now lie within 4 m
            // of Naraka.
            Assert.Equal(3, beetles.Count(b => Game.DamageTo(b) > d * 3f && (b.transform.position - at).magnitude < 4f));
            // Exactly three single damage reports reach three ticks' worth, the jaws closing.
            Assert.Equal(3, Game.Hits.Count(h => h.damageDealt >= d * 3f));
        }
    }
}
