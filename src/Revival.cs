/*
 * Grants Pain one revival per master, carried out by several cooperating components. Install
 * registers two effects and hooks HealthComponent.TakeDamage. On the server, a hit on an eligible
 * body is applied as NonLethal, and if it would have killed, Trigger spends the RevivalCharge,
 * adds a RevivalRunner and spawns SignalFx. RevivalSignal then runs on each peer: it marks the
 * visual and, on the peer with authority, forces RevivalState and attaches RevivalLook.
 * RevivalRunner spawns Naraka at 4 s and restores health at Total, spawning DoneFx to clear the
 * visual and play the return voice and burst.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
    /// Pain gets one death insurance per master: the timer ceremony, game-over masking, full
    /// recovery, and Naraka at the King's side.
    public sealed class RevivalCharge : MonoBehaviour
    {
        /// <summary>
        /// Kept on the master rather than the body, so a later body of the same master still finds
        /// the charge spent.
        /// </summary>
        public bool used;
    }

    public static class Revival
    {
        public static GameObject SignalFx, DoneFx;
        /// <summary>
        /// Seconds from trigger to restore; it also sets the hidden invincibility length and the
        /// RevivalState lock.
        /// </summary>
        public const float Total = 8f;

        public static void Install()
        {
            SignalFx = Fx.MakeSignal("PainRevival", g => g.AddComponent<RevivalSignal>());
            DoneFx = Fx.MakeSignal("PainRevivalDone", g => g.AddComponent<RevivalDoneFx>());
            On.RoR2.HealthComponent.TakeDamage += Hook;
        }

        public static bool IsPain(CharacterBody b) { return b && Plugin.Body && b.bodyIndex == BodyCatalog.FindBodyIndex(Plugin.Body); }

        /// <summary>
        /// Adds the charge to the master the first time it is asked for; returns null only when
        /// there is no master.
        /// </summary>
        public static RevivalCharge Charge(CharacterBody b)
        {
            CharacterMaster m = b ? b.master : null;
            if (!m) return null;
            RevivalCharge c = m.GetComponent<RevivalCharge>();
            if (!c) c = m.gameObject.AddComponent<RevivalCharge>();
            return c;
        }

        static bool Eligible(HealthComponent hc)
        {
            CharacterBody b = hc ? hc.body : null;
            if (!IsPain(b) || !hc.alive)
                return false;
            RevivalCharge c = Charge(b);
            // A running RevivalRunner also makes the body ineligible, so hits during the ceremony
            // go to the original method unchanged.
            return c && !c.used && !b.GetComponent<RevivalRunner>();
        }

        static void Hook(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent self, DamageInfo info)
        {
            if (!NetworkServer.active || info == null || !Eligible(self)) { orig(self, info); return; }
            // A hit already flagged NonLethal cannot kill, so there is nothing to watch.
            if ((info.damageType.damageType & DamageType.NonLethal) != 0) { orig(self, info); return; }

            float before = self.health;
            DamageTypeCombo oldType = info.damageType;
            // With NonLethal forced, the original damage code runs in full but leaves the body at
            // 1 health instead of killing it.
            info.damageType = new DamageTypeCombo(oldType.damageType | DamageType.NonLethal,
                oldType.damageTypeExtended, oldType.damageSource);
            try { orig(self, info); }
            finally { info.damageType = oldType; }

            // Counts as lethal when real damage left health at the NonLethal floor of about 1, and
            // either health was above 1 before or no shield remains. For example, 300 health
            // taking 500 ends at 1 with 300 before, so it triggers.
            if (!info.rejected && self.alive && self.health <= 1.001f && info.damage > 0f
                && (before > 1.001f || self.shield <= 0f))
                Trigger(self.body, "lethal hit " + info.damage.ToString("0"));
        }

        public static void Trigger(CharacterBody b, string why)
        {
            if (!NetworkServer.active || !b)
                return;
            RevivalCharge c = Charge(b);
            // The charge is spent even when a runner already exists, so any direct Trigger call
            // also consumes it.
            if (c) c.used = true;
            if (b.GetComponent<RevivalRunner>())
                return;

            b.gameObject.AddComponent<RevivalRunner>().body = b;
            // HiddenInvincibility covers the wait until the restore at the end of the timer.
            if (RoR2Content.Buffs.HiddenInvincibility)
                b.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Total + 0.5f);
            // The final true transmits the effect, so RevivalSignal runs on every peer.
            EffectManager.SpawnEffect(SignalFx, new EffectData { origin = b.corePosition, rootObject = b.gameObject }, true);
            Plugin.Log.LogInfo("PAIN_REVIVAL triggered (" + why + ") at=" + PainGravity.V(b.corePosition) +
                               " charge now used");
        }
    }

    public sealed class RevivalRunner : MonoBehaviour
    {
        public CharacterBody body;
        float t0;
        bool naraka, restored;

        void Start() { t0 = Time.time; }

        void FixedUpdate()
        {
            // Server only; if the body is lost the runner removes itself and no restore takes
            // place.
            if (!NetworkServer.active || !body) { Destroy(this); return; }
            float t = Time.time - t0;
            if (!naraka && t >= 4f)
            {
                naraka = true;
                // Facing comes from the aim direction, else the character direction, else the
                // transform, and is then flattened; if the flattened length is under 0.1, world
                // forward is used.
                Vector3 f = body.inputBank ? body.inputBank.aimDirection :
                    (body.characterDirection ? body.characterDirection.forward : body.transform.forward);
                f.y = 0f;
                f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
                Vector3 pos = SpotInView(body, f);
                // Naraka faces back toward Pain's feet and lasts 4.4 s, so with a 4 s start it is
                // still present at the 8 s restore.
                PathActors.Spawn(ActorKind.Naraka, body, pos, Aim.Flat(body.footPosition - pos), null, 1f, true).duration = 4.4f;
            }
            if (!restored && t >= Revival.Total)
            {
                restored = true;
                HealthComponent h = body.healthComponent;
                // Health is raised to ReviveHealth of full but never lowered, for example full
                // 1000 with ReviveHealth 0.5 gives 500 unless current health is already higher.
                if (h) h.Networkhealth = Mathf.Max(h.health, h.fullHealth * Tuning.ReviveHealth.Value);
                if (RoR2Content.Buffs.HiddenInvincibility)
                    body.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Tuning.ReviveProtect.Value);
                EffectManager.SpawnEffect(Revival.DoneFx, new EffectData { origin = body.corePosition, rootObject = body.gameObject }, true);
                Plugin.Log.LogInfo("PAIN_REVIVAL restored health=" + (h ? h.health.ToString("0") + "/" + h.fullHealth.ToString("0") : "?"));
                // restored keeps the restore from repeating during the half second before removal.
                Destroy(this, 0.5f);
            }
        }

        // Find a grounded spot in the facing direction from which both the ground and Naraka's mouth
        // are in clear line of sight of the eye; fall back to the first candidate ahead.
        static Vector3 SpotInView(CharacterBody body, Vector3 f)
        {
            // Points to the right of the facing, so that offsets can be built sideways.
            Vector3 r = Vector3.Cross(Vector3.up, f);
            Vector3 foot = body.footPosition;
            // With no input bank, the eye is placed 1.5 above the core and 4 behind it along the
            // facing.
            Vector3 eye = body.inputBank ? body.inputBank.aimOrigin : body.corePosition + Vector3.up * 1.5f - f * 4f;
            // Eight candidate offsets, spread out in front of the feet in both directions and at
            // several distances.
            Vector3[] offs = { r * 1.6f + f * 4.5f, -r * 1.6f + f * 4.5f, f * 5.5f,
                r * 3f + f * 3.5f, -r * 3f + f * 3.5f, f * 3.5f, r * 4f + f * 1.5f, -r * 4f + f * 1.5f };
            // The fallback is computed before the search: the first offset, grounded, even if it
            // fails every test.
            Vector3 ahead = Combat.Ground(foot + offs[0] + Vector3.up * 2f, 20f);
            // Rotated copies of the candidate arc widen the search; the first pass also demands the
            // mouth lie within 28 degrees of the facing, the second drops that demand.
            float[] yaws = { 0f, 35f, -35f, 70f, -70f, 100f, -100f };
            for (int pass = 0; pass < 2; pass++)
            for (int i = 0; i < offs.Length * yaws.Length; i++)
            {
                // Walks every offset for one yaw before moving to the next; with 8 offsets, i = 10
                // means yaw 35 applied to offset 2.
                Vector3 q = Quaternion.AngleAxis(yaws[i / offs.Length], Vector3.up) * offs[i % offs.Length];
                Vector3 g = Combat.Ground(foot + q + Vector3.up * 2f, 20f);
                // Rejects spots more than 3.5 above or below the feet.
                if (Mathf.Abs(g.y - foot.y) > 3.5f) continue;
                Vector3 to = Aim.Flat(g - foot);
                if (to.sqrMagnitude < 0.01f) to = f;
                // The mouth is estimated 6.5 beyond the spot, away from Pain, and 4 up.
                Vector3 mouth = g + to * 6.5f + Vector3.up * 4f;
                if (pass == 0 && Vector3.Angle(Aim.Flat(mouth - eye), f) > 28f) continue;
                int m = LayerIndex.world.mask;
                // Both sight lines must miss world geometry; trigger colliders are ignored.
                if (Physics.Linecast(eye, g + Vector3.up * 1.4f, m, QueryTriggerInteraction.Ignore)) continue;
                if (Physics.Linecast(eye, mouth, m, QueryTriggerInteraction.Ignore)) continue;
                Plugin.Log.LogInfo("PAIN_REVIVAL spot " + (i % offs.Length) + " yaw=" + yaws[i / offs.Length].ToString("0") +
                                   " pass=" + pass + " at=" + PainGravity.V(g) + " (clear line of sight to Naraka and the King)");
                return g;
            }
            Plugin.Log.LogInfo("PAIN_REVIVAL spot fallback (no clear candidate) at=" + PainGravity.V(ahead));
            return ahead;
        }
    }

    public sealed class RevivalSignal : MonoBehaviour
    {
        void Start()
        {
            EffectComponent ec = GetComponent<EffectComponent>();
            EffectData d = ec ? ec.effectData : null;
            // Each lookup tolerates null, so an effect with no data or no root object only
            // schedules its own removal.
            GameObject root = d != null ? d.rootObject : null;
            CharacterBody b = root ? root.GetComponent<CharacterBody>() : null;
            if (b)
            {
                CharVisual v = CharVisual.Find(b);
                if (v) v.RevivalStart = Time.time;
                // Only the peer with authority over the body changes its state machines and
                // camera, so these changes happen once.
                if (b.hasEffectiveAuthority)
                {
                    EntityStateMachine esm = EntityStateMachine.FindByCustomName(b.gameObject, "Body");
                    if (esm) esm.SetNextState(new RevivalState());
                    EntityStateMachine fly = EntityStateMachine.FindByCustomName(b.gameObject, "Flight");
                    if (fly)
                        fly.SetNextStateToMain();
                    if (Tuning.ReviveCinematic.Value)
                        NagatoChamber.Play(1.1f, 3.4f, b);
                    // Later in the revival, the camera is turned toward Naraka if she is not already in view.
                    RevivalLook look = b.gameObject.GetComponent<RevivalLook>() ?? b.gameObject.AddComponent<RevivalLook>();
                    look.t0 = Time.time;
                    look.body = b;
                    // An existing RevivalLook is reused, with its timer and engagement reset.
                    look.engaged = false;
                }
                Util.PlaySound("Play_Pain_S_CataBuild", b.gameObject);
            }
            // The effect object removes itself after 0.2 s; the state and components it set up
            // carry on.
            Destroy(gameObject, 0.2f);
        }
    }

    /// Late in the revival, eases the local camera toward Naraka's mouth once, when the player is not
    /// already looking at it unobstructed. It steers the camera mode's own pitch/yaw.
    public sealed class RevivalLook : MonoBehaviour
    {
        public CharacterBody body;
        public float t0;
        public bool engaged;
        /// <summary>
        /// Times are seconds after t0: steering may begin from From and stops after Until. Cone is
        /// the angle in degrees within which Naraka counts as already seen, and Ease is the length
        /// of the turn.
        /// </summary>
        public static float From = 4.7f, Until = 7.6f, Cone = 24f, Ease = 0.7f;
        float engagedAt;
        Vector3 lookFrom;

        void LateUpdate()
        {
            float t = Time.time - t0;
            // Removes itself 0.2 s past the window or when the body is gone.
            if (!body || t > Until + 0.2f) { Destroy(this); return; }
            if (t < From) return;
            LocalUser lu = LocalUserManager.GetFirstLocalUser();
            CameraRigController c = lu != null ? lu.cameraRigController : null;
            // Acts only when the first local user's camera is following this body.
            if (!c || !c.sceneCam || c.targetBody != body) return;
            Vector3? mouth = PathActor.RevivalMouth(body);
            if (!mouth.HasValue) return;
            Transform camT = c.sceneCam.transform;
            // The target point lies 30% of the way from just above the mouth toward Pain's core.
            Vector3 want = Vector3.Lerp(mouth.Value + Vector3.up * 0.6f, body.corePosition, 0.3f) - camT.position;
            if (!engaged)
            {
                // Already in clear view: nothing to do.
                bool hidden = Physics.Linecast(camT.position, mouth.Value, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                float ang0 = Vector3.Angle(camT.forward, mouth.Value - camT.position);
                if (ang0 <= Cone && !hidden) return;
                // lookFrom is captured once; after engaging, the visibility check is skipped and
                // steering continues until the window ends.
                engaged = true; engagedAt = Time.time; lookFrom = camT.forward;
                Plugin.Log.LogInfo("PAIN_REVIVAL look engaged angle=" + ang0.ToString("0") + " hidden=" + hidden + " t=" + t.ToString("0.0"));
            }
            // For example, 0.35 s after engaging with Ease 0.7 gives 0.5, and SmoothStep leaves
            // that at 0.5.
            float p = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - engagedAt) / Ease));
            try
            {
                // Only the basic player camera mode's instance data is steered; any other mode is
                // left alone.
                if (c.cameraMode != null && c.cameraMode.DebugGetInstanceData(c) is RoR2.CameraModes.CameraModePlayerBasic.InstanceData di)
                    di.SetPitchYawFromLookVector(Vector3.Slerp(lookFrom, want.normalized, p));
            }
            catch { Destroy(this); }
        }
    }

    public sealed class RevivalDoneFx : FxBase
    {
        protected override void Begin()
        {
            // The effect lives for 1 s.
            life = 1f;
            CharacterBody b = data.rootObject ? data.rootObject.GetComponent<CharacterBody>() : null;
            if (b)
            {
                CharVisual v = CharVisual.Find(b);
                // -1 clears the revival start stamp set by RevivalSignal.
                if (v) v.RevivalStart = -1f;
                Snd.Voice(b, "Returned", 2f, false, 3, false);
            }
            // Burst and poof for everyone except the owner while the eyes-open shot is playing.
            bool cine = EyesOpenShot.Current && b && b.hasEffectiveAuthority;
            if (!cine)
            {
                Fx.Local(PainFx.Burst, data.origin, 2.5f, data.origin + Vector3.up, 0f);
                Fx.Local(PathActors.PoofFx, data.origin, 1.6f, data.origin);
            }
            // The shake is created for everyone, including the owner during the eyes-open shot.
            ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 1f, frequency = 15f }, 0.35f, 30f, true);
        }
    }

    public sealed class RevivalState : BaseState
    {
        /// Extra time the body stays locked after the revival timer ends.
        public static float LockExtra = 1.05f;

        public override void OnEnter()
        {
            base.OnEnter();
            // Any momentum is cancelled on entry.
            if (characterMotor) characterMotor.velocity = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                // Only falling is allowed: no horizontal or upward motion.
                Vector3 v = characterMotor.velocity;
                characterMotor.velocity = new Vector3(0f, Mathf.Min(v.y, 0f), 0f);
            }
            // Only the authority returns the machine to main, after Total + LockExtra, which is
            // 9.05 s with the defaults.
            if (isAuthority && fixedAge >= Revival.Total + LockExtra) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Death priority means that only interrupts of Death priority or higher can replace this
        /// state.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}
