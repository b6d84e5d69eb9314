/*
 * Runs the release of a push at one of four levels. OnEnter sets the push time and state length
 * from the level, turns the body toward the aim, and starts the pose, voice lines and slow.
 * FixedUpdate fires the push once, when fixedAge first reaches pushAt, and the authority leaves
 * after duration. Push runs only on the server and branches by level: level 1 hits one chosen
 * body, level 2 sweeps a sector from the hand, level 3 spawns a SectorFront object, and level 4
 * calls Catastrophe.Blast at groundPoint. The public fields must be set before entry and are sent
 * to peers by OnSerialize/OnDeserialize in a matching order.
 */
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace PainMod
{
    /// <summary>
    /// The release. The authority ends the state; the push runs server-side.
    /// </summary>
    public sealed class ShinraRelease : BaseSkillState
    {
        /// <summary>
        /// Must be set before OnEnter; it picks timings, sounds, pose and the Push branch, and
        /// travels as a single byte.
        /// </summary>
        public int level;
        /// <summary>
        /// aimOrigin and aimDir form the ray for the level-1 fallback search; aimDir also sets
        /// facing and push direction; groundPoint is the level-4 blast centre.
        /// </summary>
        public Vector3 aimOrigin, aimDir, groundPoint;
        public GameObject target;
        /// <summary>
        /// Keeps the push to once per state, since FixedUpdate keeps running until duration.
        /// </summary>
        bool fired;
        /// <summary>
        /// Both are compared against fixedAge, in seconds.
        /// </summary>
        float pushAt, duration;
        /// <summary>
        /// Kept as a field so the level-4 post callback can read the gesture's own Age.
        /// </summary>
        Gesture gest;

        /// <summary>
        /// Null without a skill locator; read only by the log lines.
        /// </summary>
        GenericSkill M2s { get { return skillLocator ? skillLocator.secondary : null; } }

        public override void OnEnter()
        {
            base.OnEnter();
            // Example: level 2 pushes at 0.1 s and ends at 0.6 s; level 4 pushes at 0.5 s and ends
            // at 1.4 s. In every level pushAt is below duration, so the push always fires before
            // the state ends.
            pushAt = level == 1 ? 0.06f : level == 4 ? 0.5f : 0.1f;
            duration = level == 1 ? 0.38f : level == 2 ? 0.6f : level == 3 ? 0.85f : 1.4f;
            // Face the release direction on the horizontal plane.
            var flat = aimDir; flat.y = 0f;
            // The length check skips near-vertical aims, whose flattened vector is too short to
            // normalize reliably.
            if (characterDirection && flat.sqrMagnitude > 1e-3f)
                characterDirection.forward = flat.normalized;
            // Aim timer and aim mode outlast the state slightly, so the body keeps facing the aim
            // through the end of the pose.
            characterBody.SetAimTimer(duration + 0.5f);
            StartAimMode(duration + 0.2f, false);
            // Cleared in OnExit with Set(characterBody, 0f, -1f).
            ComboSlow.Set(characterBody, duration, Tuning.ShinraChargeMove.Value);
            var cv = CharVisual.Find(characterBody);
            if (cv && cv.Anim)
            {
                if (level == 4 && cv.Anim["skl1_s"])
                {
                    // With startF equal to endF the pose freezes on frame 10, and holdUntil is the
                    // 0.5 s push time.
                    var holdUntil = pushAt;
                    gest = new Gesture { clip = "skl1_s", startF = 10f, endF = 10f, playSeconds = holdUntil + 0.9f,
                        duration = holdUntil + 0.5f + 0.35f, fadeIn = 0f, fadeOut = 0.35f,
                        fullBodyWhenStill = true, capeFlare = 30f };
                    gest.post = (v, w) =>
                    {
                        // lift rises from 0 to 1 over the 0.13 s ending at holdUntil: with
                        // holdUntil 0.5, Age 0.37 gives 0, 0.435 gives 0.5, and 0.5 gives 1;
                        // squaring makes the midpoint 0.25, so the arms tighten late.
                        var lift = Mathf.Clamp01((gest.Age - (holdUntil - 0.13f)) / 0.13f);
                        var tight = lift * lift;
                        ShinraCharge.CataArms(v, w, 1f, tight);
                    };
                }
                else if (cv.Anim["skl1_s"])
                {
                    // Example for level 2: playEnd = 0.1 + 0.3 = 0.4, so hitFrac = 0.25 and
                    // tailSeconds = 0.6 − 0.4 = 0.2. For level 1: playEnd = 0.18, hitFrac ≈ 0.33,
                    // tailSeconds = 0.2.
                    var playEnd = pushAt + (level == 1 ? 0.12f : 0.3f);
                    gest = new Gesture
                    {
                        clip = "skl1_s",
                        startF = 10f, endF = level == 1 ? 21 : 33,
                        hitF = 14f, hitFrac = pushAt / playEnd,
                        playSeconds = playEnd,
                        // Everything after the push is a held pose, stretched over the rest of the state.
                        tailF = 57f, tailSeconds = duration - playEnd,
                        duration = duration + 0.05f,
                        fadeIn = 0.03f, fadeOut = 0.16f, fullBodyWhenStill = true,
                        capeFlare = level >= 2 ? 25f : 10f
                    };
                }
                // gest stays null when the clip is missing, and then no gesture is played.
                if (gest != null) cv.PlayGesture(gest, 0.05f);
            }
            Plugin.Log.LogInfo("PAIN_SHINRA release level=" + level + " cooldownStopwatch=" + (M2s ? M2s.rechargeStopwatch.ToString("0.00") + " stock=" + M2s.stock : "-"));
            if (level >= 2) Snd.Voice(characterBody, level >= 3 ? "ShinraTensei" : "Shinra", 1.6f);
            else Snd.Voice(characterBody, "Push", 0.8f, true);
            if (level == 4)
            {
                Snd.Sfx("CataBuild", gameObject);
                Snd.Voice(characterBody, "Judgment", 2.5f, false, 2);
                // The build effect is emitted by the server only; sounds and voices play wherever
                // the state runs.
                if (NetworkServer.active)
                    Fx.Emit(CataFx.Build, groundPoint, Tuning.CataRadius.Value * 0.5f, characterBody.corePosition);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!fired && fixedAge >= pushAt)
            {
                fired = true;
                Snd.Sfx(level == 1 ? "Shinra1" : level == 2 ? "Shinra2" : level == 3 ? "Shinra3" : "CataRelease", gameObject);
                var cv = CharVisual.Find(characterBody);
                // The origin is the left hand bone when the visual has it, otherwise the body's
                // core position.
                var hand = cv ? cv.Bone("l hand") : null;
                var o = hand ? hand.position : characterBody.corePosition;
                // Damage and knockback happen only on the server, while the release sound plays on
                // every peer running the state.
                if (NetworkServer.active) Push(o);
                // Catastrophe.Used is called by the authority alone, once, together with the push.
                if (isAuthority && level == 4) Catastrophe.Used(characterBody);
            }
            // Ends on duration whether or not anything was hit.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>Nearest valid body roughly at the cast point (server-side).</summary>
        public static CharacterBody FocusTarget(CharacterBody self, Ray ray)
        {
            // Picks the lowest score, ang * 2 + dist * 0.2. Example: a body 10 m away at 4° scores
            // 10, while one 20 m away at 1° scores 6 and wins. A Suspended body within 7 m of self
            // skips the cone and visibility tests and scores −1. The comparison is strict, so
            // among several such bodies the first in the list is kept.
            CharacterBody best = null;
            var bestScore = float.MaxValue;
            var maxRange = Tuning.ShinraL1Range.Value;
            foreach (var cb in CharacterBody.readOnlyInstancesList)
            {
                if (!cb || cb == self || !Combat.TargetBody(cb, self)) continue;
                var to = cb.corePosition - ray.origin;
                float dist = to.magnitude;
                // Distance is measured from the ray origin, with 8 m of slack beyond
                // ShinraL1Range.
                if (dist > maxRange + 8f) continue;
                float ang = Vector3.Angle(to, ray.direction);
                bool levitating = cb.HasBuff(PainBuffs.Suspended) &&
                    Vector3.Distance(cb.corePosition, self.corePosition) < 7f;
                if (!levitating && ang > 12f) continue;   // generous cone — it's a toss of a hand, not deadeye
                if (!levitating && !Combat.Visible(self.corePosition, cb.corePosition)) continue;
                float score = levitating ? -1f : ang * 2f + dist * 0.2f;
                if (score < bestScore) { bestScore = score; best = cb; }
            }
            return best;
        }

        void Push(Vector3 o)
        {
            var caster = characterBody;
            var dir = aimDir.normalized;
            // Counts as airborne when there is no motor or it is not grounded.
            bool air = !caster.characterMotor || !caster.characterMotor.isGrounded;
            // On the ground, the horizontal part from Aim.Flat is kept and the vertical part is
            // clamped to between −0.1 and 0.35 before renormalizing, so a grounded push stays near
            // level.
            if (!air) dir = (Aim.Flat(dir) + Vector3.up * Mathf.Clamp(dir.y, -0.1f, 0.35f)).normalized;
            // One crit roll is shared by every hit of this push.
            var crit = caster.RollCrit();
            int hits = 0;

            if (level == 4)
            {
                // Returns before the closing log line, which prints only for levels 1 and 2.
                hits = Catastrophe.Blast(caster, groundPoint, crit);
                Plugin.Log.LogInfo("PAIN_SHINRA catastrophic hits=" + hits + " at=" + PainGravity.V(groundPoint));
                return;
            }
            else if (level == 1)
            {
                Fx.Emit(PainFx.Wave, o, Tuning.ShinraL1Range.Value * 0.7f, o + dir, 1012f);
                // The serialized target takes priority; the cone search runs only when it is
                // missing or has no CharacterBody.
                var t = target ? target.GetComponent<CharacterBody>() : null;
                if (!t) t = FocusTarget(caster, new Ray(aimOrigin, aimDir));
                if (t && t.mainHurtBox)
                {
                    var away = t.corePosition - caster.corePosition;
                    // Falls back to the aim direction when the target is within 0.1 m of the
                    // caster centre, where the offset would give no usable direction.
                    var d = away.sqrMagnitude > 1e-2f ? away.normalized : dir;
                    // Half target-away and half aim direction, plus lift (0.42 on the ground, 0.12
                    // in the air), so grounded targets are launched upward more.
                    d = (Vector3.Lerp(d, dir, 0.5f) + Vector3.up * (air ? 0.12f : 0.42f)).normalized;
                    Combat.Source = "M2.1";
                    if (Combat.Deal(caster, t.mainHurtBox, t.corePosition, Tuning.ShinraL1Damage.Value, 1f, crit,
                        Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Secondary)) hits++;
                    // Knockback is applied only if the damage did not kill the target.
                    if (t.healthComponent && t.healthComponent.alive)
                        PainGravity.Repel(caster, t, d * Tuning.ShinraL1Speed.Value, 1.2f, 1f, DamageSource.Secondary, "M2.1", breakHold: true);
                    Fx.Emit(Fx.Hit, t.corePosition, 1.3f, d);
                }
            }
            else
            {
                // Any level other than 2 that reaches this branch takes the L3 tuning values.
                float range = level == 2 ? Tuning.ShinraL2Range.Value : Tuning.ShinraL3Range.Value;
                float ang = level == 2 ? Tuning.ShinraL2Angle.Value : Tuning.ShinraL3Angle.Value;
                float coef = level == 2 ? Tuning.ShinraL2Damage.Value : Tuning.ShinraL3Damage.Value;
                float speed = level == 2 ? Tuning.ShinraL2Speed.Value : Tuning.ShinraL3Speed.Value;
                if (level == 3)
                {
                    // Looks for ground by casting 6 m down from 1 m above the feet, and falls back
                    // to the foot position.
                    var ground = Physics.Raycast(caster.footPosition + Vector3.up, Vector3.down,
                        out var gh, 6f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                        ? gh.point : caster.footPosition;
                    PressureFront.EmitDirectional(ground + Aim.Flat(dir) * 1.2f, dir, range, ang);
                    // Level 3 hands its whole hit to a SectorFront object, passing every parameter
                    // and the start time, and returns. hits stays 0 and no log line is written
                    // here.
                    var front = new GameObject("PainSectorFront").AddComponent<SectorFront>();
                    front.owner = caster; front.o = o; front.dir = dir; front.range = range;
                    front.half = ang; front.coef = coef; front.speed = speed;
                    front.crit = crit; front.airborne = air; front.t0 = Time.fixedTime;
                    return;
                }
                else
                {
                Fx.Emit(PainFx.Wave, o, range, o + dir, level * 1000 + ang);
                // A body with several hurtboxes is damaged and pushed only once.
                var victims = new System.Collections.Generic.HashSet<HealthComponent>();
                foreach (var hb in Combat.Around(caster, o, range, true))
                {
                    // Sector test; points closer than 2.5 m are hit unconditionally.
                    var p = Combat.Point(hb, o);
                    var toP = p - o;
                    float tpMag = toP.magnitude;
                    if (tpMag > 2.5f && Vector3.Angle(toP, dir) > ang) continue;
                    if (!victims.Add(hb.healthComponent)) continue;
                    var vbody = hb.healthComponent.body;
                    // Damage falls off linearly from 1 at the origin to 0.65 at range; at half
                    // range f = 0.825.
                    float f = Mathf.Lerp(1f, 0.65f, tpMag / range);
                    Combat.Source = "M2." + level;
                    if (Combat.Deal(caster, hb, p, coef * f, 1f, crit,
                        Vector3.zero, DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Secondary)) hits++;
                    if (vbody && hb.healthComponent.alive)
                    {
                        // Each push leans 45% from the aim toward the radial direction, so bodies
                        // at the sector edges spread outward.
                        var away = toP.sqrMagnitude > 1e-2f ? toP.normalized : dir;
                        var aim = Vector3.Lerp(dir, away, 0.45f);
                        if (!air) aim = (Aim.Flat(aim) + Vector3.up * (level == 3 ? 0.78f : 0.62f)).normalized;
                        else aim = (aim + Vector3.up * 0.25f).normalized;
                        // Push speed falls from full to 0.7 at range; at half range it is 0.85 ×
                        // speed.
                        PainGravity.Repel(caster, vbody, aim * speed * Mathf.Lerp(1f, 0.7f, tpMag / range),
                            level == 3 ? 1.5f : 1.2f, 1f, DamageSource.Secondary, "M2." + level, breakHold: true);
                    }
                }
                }
            }
            // Logged only with verbose tuning on or a gravity trace active.
            if (Tuning.Verbose.Value || PainGravity.Trace != null)
                Plugin.Log.LogInfo("PAIN_SHINRA level=" + level + " hits=" + hits + " airborne=" + air);
        }

        public override void OnExit()
        {
            // Undoes the slow set in OnEnter, whether the state ended on time or was interrupted.
            ComboSlow.Set(characterBody, 0f, -1f);
            Plugin.Log.LogInfo("PAIN_SHINRA release end cooldownStopwatch=" + (M2s ? M2s.rechargeStopwatch.ToString("0.00") + " stock=" + M2s.stock : "-"));
            base.OnExit();
        }

        // Once the push has fired, anything may interrupt, except for the catastrophic cast.
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the push fires, and through the whole level-4 state, only PrioritySkill or
            // higher can interrupt.
            return fired && level < 4 ? InterruptPriority.Any : InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            // The write order must match OnDeserialize exactly. level is cast to a byte.
            w.Write((byte)level);
            w.Write(aimOrigin); w.Write(aimDir); w.Write(groundPoint); w.Write(target);
        }
        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            level = r.ReadByte();
            aimOrigin = r.ReadVector3(); aimDir = r.ReadVector3(); groundPoint = r.ReadVector3(); target = r.ReadGameObject();
        }
    }
}
