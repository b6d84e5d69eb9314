/*
 * Runs one melee strike of a primary-attack combo and chooses the next one. On entry the authority
 * picks air or ground, the combo stage and a possible impale opener. Every machine then reads a
 * move Spec from the active table, scales its timing by attack speed, and plays a gesture with a
 * procedural arm or spine pose. In FixedUpdate the move lunges, plays its swing sound, fires once
 * at hitAge (Strike for damage on the server, Weight for feel), then ends or re-enters itself with
 * chained set. The static nextStage, lastAir and lastEnd carry the combo position from one
 * instance to the next. Serialization sends stage, yaw, air and the impale target so every copy
 * plays the same move.
 */
using EntityStates;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace PainMod
{
    public sealed class Taijutsu : EntityStates.BaseSkillState
    {
        // Five-hit experiment: on = GroundThrust chain with the extra thrust hit.
        public static bool OldChain = false;
        // 0 = four-hit chain, 2 = cma02 kick variant, otherwise the spin chain.
        public static int Hit4 = 0;

        /// <summary>
        /// Table used on the ground when OldChain is off and Hit4 is 0. s, hit, e and tail are clip
        /// frames, divided by 30 to get seconds. pre and post are seconds before Scale is applied.
        /// </summary>
        public static readonly Spec[] GroundNoKick = new Spec[]
        {
            new Spec { clip = "cmb01", s = 2f,  hit = 11f, e = 18f, tail = 34f, pre = 0.24f, post = 0.30f, swing = "SwingS" },
            new Spec { clip = "cmb00", s = 0f,  hit = 5f,  e = 14f, tail = 30f, pre = 0.17f, post = 0.34f, swing = "SwingM" },
            new Spec { clip = "cmb02", s = 1f,  hit = 8f,  e = 13f, tail = 24f, pre = 0.28f, post = 0.30f, swing = "SwingM", receiver = true, leftHand = true, flow = true, cut = true, chainSkip = 0.25f, preEase = 1.4f },
            new Spec { clip = "skl1_s", s = 10f, hit = 14f, e = 21f, tail = 23f, pre = 0.2f,  post = 0.44f, swing = "Push" , push = true }
        };

        /// <summary>
        /// Replaces ChainAt in ChainFrac for the cut move, but only on the ground with the default
        /// four-hit table.
        /// </summary>
        public static float CutChainAt = 0.6f;
        /// <summary>
        /// Starting load for PushLoad when the ground push is reached by chaining in the four-hit
        /// table, so the lean does not start from upright.
        /// </summary>
        public static float PushLoadFrom = 0.55f;
        /// <summary>
        /// OnEnter writes these spin values into the spin Spec every time it is entered, overriding
        /// the values in the table literal.
        /// </summary>
        public static float SpinPre = 0.42f;
        public static float SpinPost = 0.34f;
        public static float SpinChainSkip = 0f;
        public static float SpinEase = 1f;
        public static float SpinYaw = 0f;
        public static bool SpinFreeCape = true;
        /// <summary>
        /// Used when Hit4 is neither 0 nor 2. Entry 3 is the spin kick; GroundCma02 swaps that
        /// entry for Cma02Kick.
        /// </summary>
        public static readonly Spec[] Ground = new Spec[]
        {
            new Spec { clip = "cmb01", s = 2f,  hit = 11f, e = 18f, tail = 34f, pre = 0.24f, post = 0.30f, swing = "SwingS" },
            new Spec { clip = "cmb00", s = 0f,  hit = 5f,  e = 14f, tail = 30f, pre = 0.17f, post = 0.34f, swing = "SwingM" },
            new Spec { clip = "cmb02", s = 1f,  hit = 8f,  e = 13f, tail = 24f, pre = 0.28f, post = 0.30f, swing = "SwingM", receiver = true, leftHand = true, flow = true, cut = true, chainSkip = 0.25f, preEase = 1.4f },
            new Spec { clip = "cma01", s = 0f,  hit = 17f, e = 22f, tail = 27f, pre = 0.42f, post = 0.34f, swing = "SwingL", flow = true, kick = true, spin = true, chainSkip = 0f, preEase = 1f },
            new Spec { clip = "skl1_s", s = 10f, hit = 14f, e = 21f, tail = 23f, pre = 0.2f,  post = 0.44f, swing = "Push" , push = true }
        };

        public static readonly Spec Cma02Kick = new Spec { clip = "cma02", s = 0f, hit = 8f, e = 14f, tail = 24f, pre = 0.26f, post = 0.34f, swing = "SwingL", flow = true, kick = true, chainSkip = 0.3f, preEase = 1.3f };

        /// <summary>
        /// Chosen whenever OldChain is on, whatever Hit4 is. Entry 3 is a zero-length thrust whose
        /// pose is driven by ThrustPose.
        /// </summary>
        public static readonly Spec[] GroundThrust = new Spec[]
        {
            new Spec { clip = "cmb01", s = 2f,  hit = 11f, e = 18f, tail = 34f, pre = 0.24f, post = 0.30f, swing = "SwingS" },
            new Spec { clip = "cmb00", s = 0f,  hit = 5f,  e = 14f, tail = 30f, pre = 0.17f, post = 0.34f, swing = "SwingM" },
            new Spec { clip = "cmb02", s = 1f,  hit = 8f,  e = 11f, tail = 14f, pre = 0.22f, post = 0.30f, swing = "SwingM", receiver = true },
            new Spec { clip = "skl1_s", s = 10f, hit = 10f, e = 10f, tail = 10f, pre = 0.2f,  post = 0.32f, swing = "SwingL", receiver = true, thrust = true },
            new Spec { clip = "skl1_s", s = 10f, hit = 14f, e = 21f, tail = 23f, pre = 0.2f,  post = 0.44f, swing = "Push" , push = true }
        };

        /// <summary>
        /// Air moves chain only among these three, and the stage wraps with a modulo of 3.
        /// </summary>
        public static readonly Spec[] Air = new Spec[]
        {
            new Spec { clip = "cma00", s = 0f, hit = 4f,  e = 12f, tail = 25f, pre = 0.23f, post = 0.42f, swing = "SwingS", receiver = true },
            new Spec { clip = "cma01", s = 6f, hit = 17f, e = 22f, tail = 27f, pre = 0.33f, post = 0.39f, swing = "SwingM" },
            new Spec { clip = "skla_s", s = 6f, hit = 14f, e = 18f, tail = 26f, pre = 0.3f,  post = 0.56f, swing = "Push" , push = true }
        };

        /// <summary>
        /// Replaces the stage-0 move when a suspended target is in reach. Its short pre gives a
        /// quicker wind-up than the plain cmb01 opener.
        /// </summary>
        public static readonly Spec Impale = new Spec { clip = "cmb01", s = 2f, hit = 11f, e = 18f, tail = 34f, pre = 0.12f, post = 0.22f, swing = "Impale", receiver = true };

        /// <summary>
        /// Per-move timing and feature flags. Instances are shared by every state that reads the
        /// tables, so a field changed at runtime changes it for all later uses.
        /// </summary>
        public sealed class Spec
        {
            /// <summary>
            /// Looked up in the character's animation set; if no such clip exists, no gesture is
            /// played.
            /// </summary>
            public string clip;
            /// <summary>
            /// Frames run start, hit, end of play, end of tail. The hit frame marks contact, and e
            /// to tail is the settle that plays after the move.
            /// </summary>
            public float s, hit, e, tail, pre, post;
            /// <summary>
            /// Asks CharVisual to show the receiver for this move.
            /// </summary>
            public bool receiver;
            /// <summary>
            /// Finisher: damage coefficient M1Hit5, the push poses, wave effects, repel knockback
            /// and dust.
            /// </summary>
            public bool push;
            /// <summary>
            /// Drives ThrustPose and a receiver that lasts only through ThrustHold.
            /// </summary>
            public bool thrust;
            /// <summary>
            /// Keeps the full tail on the ground instead of trimming it by GroundTailFrac.
            /// </summary>
            public bool flow;
            public bool leftHand;
            /// <summary>
            /// Enables CutPose, the slash trail and CutChainAt.
            /// </summary>
            public bool cut;
            /// <summary>
            /// Gives larger burst and spark effects on hit.
            /// </summary>
            public bool kick;
            /// <summary>
            /// Marks the move whose pre, post, chainSkip and preEase are overwritten from the Spin
            /// statics.
            /// </summary>
            public bool spin;
            public string swing;
            /// <summary>
            /// Fraction of the frames from s to hit that are skipped when the move starts as a
            /// chained follow-up. A negative value falls back to GroundChainSkip.
            /// </summary>
            public float chainSkip = -1f;
            /// <summary>
            /// A positive value overrides GroundPreEase on the ground; a negative value keeps that
            /// default.
            /// </summary>
            public float preEase = -1f;
            /// <summary>
            /// When set, the gesture drives the legs and commits the whole body on the ground.
            /// </summary>
            public bool full = true;
        }

        /// <summary>
        /// Fraction of duration after which a buffered press ends the state and starts the next
        /// hit. It also sets the M1Gate time.
        /// </summary>
        public static float ChainAt = 0.72f;
        /// <summary>
        /// After this fraction of duration, the OneClick buffer is told presses may be queued.
        /// </summary>
        public static float BufferFrom = 0.25f;

        /// <summary>
        /// Static combo memory, shared by every instance in the process rather than kept per
        /// character. lastEnd starts at -9 so the first swing is outside the 0.8 s resume window
        /// and opens at stage 0.
        /// </summary>
        private static int nextStage;
        private static bool lastAir;
        private static float lastEnd = -9f;

        /// <summary>
        /// Index into Set. It is written as a byte when serialized, so it must stay within 0..255.
        /// </summary>
        public int stage;
        /// <summary>
        /// Set only on the instance created by a buffered chain. It changes the gesture start,
        /// blend and receiver delay.
        /// </summary>
        public bool chained;
        public bool air;
        public bool impale;
        public UnityEngine.GameObject impaleTarget;

        /// <summary>
        /// Current move: Impale or Set[stage], fixed at entry.
        /// </summary>
        private Spec spec;
        public static float LungeMax = 13f;
        public static float LungeRange = 7.5f;
        public static float HitStopImpale = 0.075f;
        /// <summary>
        /// duration is the whole state length in seconds, hitAge is the delay from entry to
        /// contact, and enterFixed is the fixed time at entry, used for the chain gate.
        /// </summary>
        private float duration, hitAge, enterFixed;
        /// <summary>
        /// fired guards the single hit, and queued records a buffered press for chaining.
        /// </summary>
        private bool fired, queued;
        private bool slowLifted;
        private Gesture gest;
        private OneClick click;
        /// <summary>
        /// Heading in degrees, locked at entry; it sets facing, lunge direction and the hit areas.
        /// </summary>
        private float yaw;
        private float swingAt;
        private bool swung;
        /// <summary>
        /// Positive only while a first chained air hit is waiting to show its receiver part-way
        /// through the wind-up.
        /// </summary>
        private float recvDelay;
        /// <summary>
        /// Start and end of the ranged air push. They are set before Strike runs in that case,
        /// because AirPush.Server reads them.
        /// </summary>
        private Vector3 pushFrom;
        private Vector3 pushEnd;
        /// <summary>
        /// True only for the ground finisher with CoilPush on; it swaps wind-up time, pose, hit
        /// stop, effects and sounds.
        /// </summary>
        private bool coilPush;
        /// <summary>
        /// Wind-up in seconds before Scale, which is CoilPushPre for the coil push and spec.pre
        /// otherwise.
        /// </summary>
        private float pre;

        public static float SwingLead = 0.07f;
        /// <summary>
        /// Hit-stop pause lengths in seconds, chosen in Weight by move type.
        /// </summary>
        public static float HitStop = 0.05f;
        public static float HitStopFinisher = 0.07f;
        /// <summary>
        /// StepIn is the distance covered before contact when no lunge target is far enough, and
        /// StepMax caps that step's speed.
        /// </summary>
        public static float StepIn = 0.55f;
        public static float StepMax = 4.5f;
        /// <summary>
        /// Multiplies M1Launch for the air finisher's knockback; FinisherSlide is the ground
        /// version.
        /// </summary>
        public static float FinisherKnock = 1.25f;
        public static bool GroundStep = true;
        /// <summary>
        /// Blend time for a chained ground gesture before Scale, capped at 70% of hitAge.
        /// </summary>
        public static float GroundChainBlend = 0.16f;
        public static float GroundFadeOut = 0.22f;
        public static float GroundPreEase = 1f;
        public static float GroundFollow = 0f;
        public static float FinisherPushR = 4.5f;
        public static float FinisherPushV = 14f;
        /// <summary>
        /// Share of the tail kept on ground moves that are neither push nor flow.
        /// </summary>
        public static float GroundTailFrac = 0.25f;
        /// <summary>
        /// Default start skip for chained ground moves whose chainSkip is negative.
        /// </summary>
        public static float GroundChainSkip = 0.85f;
        public static float GroundLean = -6f;
        public static float GroundLeanPush = -9f;
        public static float FinisherSlide = 13f;
        /// <summary>
        /// Fraction of hitAge to wait before showing the receiver on the first chained air hit.
        /// </summary>
        public static float ReceiverDelay = 0.55f;
        public static float PushHead = 1f;
        public static float PushBlend = 0.24f;
        /// <summary>
        /// Horizontal velocity forced while fixedAge is below hitAge; it is zeroed after the hit.
        /// </summary>
        private Vector3 lunge;
        /// <summary>
        /// Lazily built copy of Ground whose entry 3 is the cma02 kick.
        /// </summary>
        private static Spec[] groundCma02;

        /// <summary>
        /// When on, the air finisher becomes a ranged AirPush, and the plain Strike at hit time is
        /// skipped for it.
        /// </summary>
        public static bool AirRanged = true;
        /// <summary>
        /// Tuning for the hard second air hit (see Kick2): stop, shake, spark, burst and knockback.
        /// A positive Kick2Recoil uses a repel along the aim; otherwise a raw force of Kick2Force
        /// is applied.
        /// </summary>
        public static float Kick2Stop = 0.16f;
        public static float Kick2Shake = 1.3f;
        public static float Kick2ShakeT = 0.18f;
        public static float Kick2Spark = 1.8f;
        public static float Kick2Burst = 0.85f;
        public static float Kick2Force = 500f;
        public static float Kick2Lift = 0f;
        public static float Kick2Recoil = 11f;
        public static bool HardKick2 = true;

        /// <summary>
        /// ThrustPose timing: ThrustIn is the extension time before the hit, ThrustHold the hold
        /// after it, and ThrustOut the release.
        /// </summary>
        public static float ThrustIn = 0.07f;
        public static float ThrustHold = 0.16f;
        public static float ThrustOut = 0.2f;
        /// <summary>
        /// Spine lean in degrees at the push, the lean kept after it, the knee dip, and the step
        /// distance for a close push.
        /// </summary>
        public static float PushLean = 11f;
        public static float PushLeanHold = 3f;
        public static float PushDip = 0.07f;
        public static float PushStep = 0.5f;

        public static bool CoilPush = true;
        /// <summary>
        /// Coil-push wind-up in seconds, replacing spec.pre; ThrustRamp uses CoilPushThrust as the
        /// window before the hit.
        /// </summary>
        public static float CoilPushPre = 0.44f;
        public static float CoilPushThrust = 0.09f;
        public static float CoilPushYaw = 14f;
        public static float CoilPushBackLean = 4f;
        public static float CoilPushReach = 0.97f;
        public static float CoilPushHitStop = 0.1f;
        public static float CoilPushWave = 3f;
        public static float CoilPushSide = 0.3f;
        public static float CoilPushUp = -0.08f;
        /// <summary>
        /// Comma-separated sound names played on a landed coil push; CoilPushMiss plays when it
        /// hits nothing.
        /// </summary>
        public static string CoilPushSfx = "Shinra2,Impact";
        public static string CoilPushMiss = "Shinra1";

        /// <summary>
        /// Weight of the mirrored right arm on the air push; zero or less turns the mirror off.
        /// </summary>
        public static float AirMirror = 1f;
        public static float MirrorRelease = 0.07f;
        /// <summary>
        /// CutPose timing and pose offsets. CutIn is the sweep time before the hit, CutFollow the
        /// hold after it, and CutOut the release; CutLen goes to ShowReceiver.
        /// </summary>
        public static float CutIn = 0.09f;
        public static float CutFollow = 0.08f;
        public static float CutOut = 0.22f;
        public static float CutLen = 1.3f;
        public static float CutCoil = 24f;
        public static float CutUnwind = 20f;
        public static float CutLean = 10f;
        public static float CutDip = 0f;
        public static float CutBack = 0f;
        public static float CutCape = 0f;
        public static float CutHighR = 0.42f;
        public static float CutHighU = 0.62f;
        public static float CutHighB = 0.05f;
        public static float CutPoleF = 0.5f;
        public static float CutPoleU = 0.35f;
        public static float CutPoleR = -0.1f;

        /// <summary>
        /// Alternating particle colours for ImpaleSpray.
        /// </summary>
        public static UnityEngine.Color Blood = new UnityEngine.Color(0.32f, 0.02f, 0.03f, 1f);
        public static UnityEngine.Color Blood2 = new UnityEngine.Color(0.18f, 0f, 0.02f, 1f);

        /// <summary>
        /// Example: with a duration of 0.6 s, a queued cut can chain at 0.36 s, while other moves
        /// wait until 0.432 s.
        /// </summary>
        private float ChainFrac
        {
            get
            {
                return spec != null && spec.cut && !air && !OldChain && Hit4 == 0 ? CutChainAt : ChainAt;
            }
        }

        // faster attack speed = shorter play and tail.
        private float Scale { get { return Tuning.M1Speed.Value / UnityEngine.Mathf.Max(0.1f, attackSpeedStat); } }

        /// <summary>
        /// Array.Clone is shallow, so entries other than 3 are the same Spec objects as in Ground.
        /// The copy is made once and reused.
        /// </summary>
        private static Spec[] GroundCma02
        {
            get
            {
                if (groundCma02 == null)
                {
                    groundCma02 = (Spec[])Ground.Clone();
                    groundCma02[3] = Cma02Kick;
                }
                return groundCma02;
            }
        }

        /// <summary>
        /// Priority runs air, then OldChain, then Hit4 0, Hit4 2, and otherwise Ground. The statics
        /// can change between swings, so a saved nextStage may not fit the current table, which is
        /// why OnEnter clamps it.
        /// </summary>
        private Spec[] Set
        {
            get
            {
                if (air)
                {
                    return Air;
                }
                if (OldChain)
                {
                    return GroundThrust;
                }
                if (Hit4 == 0)
                {
                    return GroundNoKick;
                }
                if (Hit4 == 2)
                {
                    return GroundCma02;
                }
                return Ground;
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the authority decides air, stage and impale; other copies get them from
            // OnDeserialize. Example: a ground hit at stage 2 that ended 0.5 s ago resumes at
            // nextStage 3, while an air hit after a ground one restarts at 0.
            if (isAuthority)
            {
                air = (characterMotor && !characterMotor.isGrounded);
                // air bundle chains only to air bundle; a ground leftover can't bleed in.
                stage = (Time.time - lastEnd < 0.8f && lastAir == air) ? nextStage : 0;
                Ray aim = GetAimRay();
                // The aim is flattened to a horizontal heading. Looking nearly straight up or down
                // falls back to the body's facing. Atan2(x, z) gives 0 degrees for +z and 90 for
                // +x.
                Vector3 dir = aim.direction; dir.y = 0f;
                if (dir.sqrMagnitude < 1e-4f) dir = characterDirection ? characterDirection.forward : Vector3.forward;
                yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
                // Only an opener can turn into Impale.
                if (stage == 0)
                {
                    // a nearby suspended target turns the opener into Impale.
                    CharacterBody held = HeldInFront(characterBody, aim);
                    if (held)
                    {
                        impale = true;
                        impaleTarget = held.gameObject;
                    }
                }
            }
            // Runs on every copy so that a serialized or stale stage still indexes the current
            // table.
            stage = (Mathf.Clamp(stage, 0, Set.Length - 1));
            spec = impale ? Impale : Set[stage];
            // This writes into the shared Spec, so the table entry itself keeps the Spin values.
            if (spec.spin)
            {
                spec.pre = SpinPre;
                spec.post = SpinPost;
                spec.chainSkip = SpinChainSkip;
                spec.preEase = SpinEase;
            }
            // Only the ground finisher uses coilPush. Air and impale pushes keep the other pose.
            coilPush = CoilPush && spec.push && !air && !impale && !OldChain;
            pre = coilPush ? CoilPushPre : spec.pre;
            // Example: a coil push at Scale 0.5 hits after 0.44 × 0.5 = 0.22 s.
            hitAge = pre * Scale;
            // The target is snapped into a hold and drawn in until the move's length plus 0.45 s.
            // Example: (0.12 + 0.22) × 1 + 0.45 = 0.79 s. Facing turns to the target only when it
            // is more than 0.1 m away horizontally.
            if (impale && impaleTarget)
            {
                CharacterBody t = impaleTarget.GetComponent<CharacterBody>();
                if (t)
                {
                    PainGravity.SnapHold(t);
                    BanshoRelease.DrawIn[t] = Time.fixedTime + (spec.pre + spec.post) * Scale + 0.45f;
                    if (characterDirection)
                    {
                        Vector3 toTarget = t.corePosition - characterBody.corePosition; toTarget.y = 0f;
                        if (toTarget.sqrMagnitude > 0.01f) yaw = Mathf.Atan2(toTarget.x, toTarget.z) * Mathf.Rad2Deg;
                    }
                }
            }
            if (isAuthority && !impale && characterMotor)
            {
                Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                HurtBox nearest = null;
                // 99 means nothing was found. With no target, nearest stays null and the first branch
                // is skipped.
                float near = 99f;
                // Finds the nearest front hurtbox that is not suspended, measured horizontally, to
                // decide how far to close in.
                foreach (HurtBox h in Combat.Front(characterBody, characterBody.footPosition, fwd, LungeRange, 40f, -1.5f, air ? 4f : 3f))
                {
                    if (h.healthComponent && h.healthComponent.body && PainBuffs.Suspended && h.healthComponent.body.HasBuff(PainBuffs.Suspended))
                    {
                        continue;
                    }
                    Vector3 gap = Combat.Point(h, characterBody.corePosition) - characterBody.corePosition;
                    gap.y = 0f;
                    if (gap.magnitude < near)
                    {
                        near = gap.magnitude;
                        nearest = h;
                    }
                }
                // remain is the gap left beyond 55% of reach. Example: near 6 and reach 3 give
                // remain 4.35, and with hitAge 0.24 that is 18.1 m/s, capped to LungeMax 13.
                float remain = near - Tuning.M1Reach.Value * 0.55f;
                // The speed is chosen so the gap closes by the hit frame. If no target is far
                // enough, the ground step or push step applies, unless a target is already within
                // 1.4 m (or 0.9 m for the push).
                if (nearest && remain > 0.3f)
                {
                    lunge = fwd * Mathf.Min(LungeMax, remain / Mathf.Max(0.08f, hitAge));
                }
                else if (GroundStep && !air && !(nearest && near <= 1.4f))
                {
                    // closer: small forward step so the strike visibly makes contact.
                    lunge = fwd * Mathf.Min(StepMax, StepIn / Mathf.Max(0.08f, hitAge));
                }
                else if (!air && spec.push && !OldChain && !(nearest && near <= 0.9f))
                {
                    // Example: PushStep 0.5 over a 0.2 s wind-up gives 2.5 m/s.
                    lunge = fwd * Mathf.Min(StepMax, PushStep / Mathf.Max(0.08f, hitAge));
                }
            }
            // Uses the possibly replaced wind-up, so coilPush stretches the whole state.
            duration = (pre + spec.post) * Scale;
            // Used at hit time to set M1Gate relative to when this state began.
            enterFixed = Time.fixedTime;
            click = new OneClick(chained);
            if (characterDirection)
                characterDirection.forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Keeps aim mode a little past the state's end so facing holds through the tail.
            characterBody.SetAimTimer(duration + 0.5f);
            StartAimMode(duration + 0.3f);
            // Ground slow lasts the state's duration. It is cleared when moving after the hit, or
            // in OnExit unless the next state is another strike.
            if (!air) ComboSlow.Set(characterBody, duration, -1f);

            // Without a visual or the clip, gest stays null, and hit stop and EndGesture are
            // skipped later.
            CharVisual viz = CharVisual.Find(characterBody);
            if (viz && viz.Anim && viz.Anim[spec.clip])
            {
                // playSec is the wind-up plus the frames from hit to e at 30 fps, scaled by 0.9.
                // Example for cmb01 at Scale 1: 0.24 + 7/30 × 0.9 = 0.45 s. Its tail is 16/30/1.6
                // = 0.33 s, and hitFrac is 0.53.
                float playSec = hitAge + (spec.e - spec.hit) / 30f * Scale * 0.9f;
                float tailSec = (spec.tail - spec.e) / 30f / 1.6f * Scale;
                gest = new Gesture
                {
                    clip = spec.clip, startF = spec.s, endF = spec.e, hitF = spec.hit,
                    hitFrac = hitAge / playSec, tailF = spec.tail,
                    tailSeconds = tailSec, playSeconds = playSec, duration = playSec + tailSec + 0.08f,
                    fadeIn = Mathf.Min(0.08f, hitAge * 0.5f),
                    fadeOut = air ? 0.14f : GroundFadeOut,
                    fullBodyWhenStill = spec.full, commit = !air && spec.full
                };
                // A chained ground move starts part-way into its wind-up. Example: cmb02 with
                // chainSkip 0.25 starts at 1 + 7 × 0.25 = 2.75; cmb01 with the 0.85 default starts
                // at 9.65.
                if (!air && !impale && (chained || stage > 0))
                {
                    gest.startF = spec.s + (spec.hit - spec.s) * (spec.chainSkip >= 0f ? spec.chainSkip : GroundChainSkip);
                }
                if (!air && !impale && !spec.full)
                {
                    gest.holdLegs = true;
                }
                if (spec.thrust)
                {
                    // The locals fix the gesture and hit time for the callback. A later branch
                    // that assigns post replaces this one.
                    Gesture thrustGest = gest;
                    float thrustHit = hitAge;
                    gest.post = (CharVisual cv, float w) => ThrustPose(cv, w, thrustGest, thrustHit);
                }
                if (spec.cut && !OldChain)
                {
                    if (CutCape != 0f)
                    {
                        gest.capeFlare = CutCape;
                    }
                    // Example: with hitAge 0.28 the slash trail runs from 0.16 to 0.36 s.
                    Gesture cutGest = gest; float cutHit = hitAge;
                    gest.post = (CharVisual cv, float w) => CutPose(cv, w, cutGest, cutHit);
                    viz.Slash(Mathf.Max(0f, hitAge - CutIn - 0.03f), hitAge + CutFollow);
                }
                if (spec.spin)
                {
                    gest.freeCape = SpinFreeCape;
                    if (SpinYaw != 0f)
                    {
                        gest.yawDeg = SpinYaw;
                    }
                }
                if (coilPush)
                {
                    Gesture pushGest = gest; float pushHit = hitAge;
                    // Order matters: the squared stance and spine load come first, then the head
                    // is levelled, then the arm reaches from the posed shoulders.
                    gest.post = (CharVisual cv, float w) =>
                    {
                        ShinraCharge.Square(cv, w);
                        CoilPushLoad(cv, w, pushGest, pushHit);
                        cv.LevelHead(w * PushHead, true);
                        CoilPushArm(cv, w, pushGest, pushHit);
                    };
                }
                else if (spec.push)
                {
                    Gesture pushGest = gest; float pushHit = hitAge; bool pushAir = air; bool levelHead = !air && !OldChain;
                    // A chained four-hit ground push starts its lean already loaded, at
                    // PushLoadFrom.
                    float loadFrom = !air && chained && Hit4 == 0 && !OldChain ? PushLoadFrom : 0f;
                    gest.post = (CharVisual cv, float w) =>
                    {
                        if (!pushAir) ShinraCharge.Square(cv, w);
                        if (levelHead) { PushLoad(cv, w, pushGest, pushHit, loadFrom); cv.LevelHead(w * PushHead, true); }
                        PushArm(cv, w, pushGest, pushHit);
                        if (pushAir && !OldChain) MirrorRightArm(cv, w, pushGest, pushHit);
                    };
                }
                if (spec.push && air)
                {
                    gest.legsFrom = 0f;
                    gest.legsUntil = 9f;
                }
                // Ground-only lean, ease and hold applied to every non-impale ground move.
                if (!air && !impale) { gest.leanDeg = spec.push ? GroundLeanPush : GroundLean; }
                if (!air && !impale) { gest.preEase = GroundPreEase; }
                if (!air && !impale) { gest.holdSeconds = GroundFollow; }
                // Example: cmb01 with e 18 and tail 34 keeps tailF 22 and a quarter of
                // tailSeconds.
                if (!air && !impale && spec.tail > spec.e && !spec.push && !spec.flow)
                {
                    gest.tailF = spec.e + (spec.tail - spec.e) * GroundTailFrac;
                    gest.tailSeconds *= GroundTailFrac;
                }
                // A per-move ease replaces the ground default set just above.
                if (!air && !impale && spec.preEase > 0f) gest.preEase = spec.preEase;
                if (impale) { gest.preEase = 1.8f; gest.holdSeconds = 0.08f; }
                // Ground moves drive the legs only through the play; air moves drive them through
                // the tail too.
                if (spec.full)
                {
                    gest.legsFrom = 0f;
                    gest.legsUntil = air ? playSec + tailSec + 0.1f : playSec;
                }
                // Example: an air opener at Scale 1 with hitAge 0.23 blends over min(0.12, 0.17) =
                // 0.12 s.
                float blend;
                if (air)
                {
                    blend = Mathf.Max(0.06f, Mathf.Min((chained ? 0.16f : 0.12f) * Scale, hitAge * 0.75f));
                }
                else if (spec.push && chained && !OldChain)
                {
                    blend = Mathf.Max(0.05f, Mathf.Min(PushBlend * Scale, hitAge * 0.95f));
                }
                else
                {
                    blend = Mathf.Max(0.05f, Mathf.Min((chained ? GroundChainBlend : 0.1f) * Scale, hitAge * 0.7f));
                }
                viz.PlayGesture(gest, blend);
                if (spec.receiver)
                {
                    // Example: a chained air opener with hitAge 0.23 waits 0.127 s, and
                    // FixedUpdate then shows the receiver.
                    recvDelay = air && chained && stage == 0 ? hitAge * ReceiverDelay : 0f;
                    if (recvDelay <= 0f)
                    {
                        // The thrust receiver lasts only through the hold and aims at the nearest
                        // front body; other receivers last the whole state.
                        if (spec.thrust && !impale)
                            viz.ShowReceiver(hitAge + ThrustHold + 0.14f, true, ThrustTarget(),
                                hitAge, ThrustHold, false, 0f);
                        else
                            viz.ShowReceiver(duration + 0.1f, impale || spec.thrust,
                                impale && impaleTarget ? impaleTarget.GetComponent<CharacterBody>() : null,
                                hitAge, 0.55f, spec.leftHand && !impale, spec.cut && !impale ? CutLen : 0f);
                    }
                }
            }

            // swing sound leads the hit by SwingLead.
            swingAt = Mathf.Max(0f, hitAge - SwingLead);
            // Impale has its own voice line; other moves pass the stage so the last stage can use
            // Atk3.
            if (impale) Snd.Voice(characterBody, "Impale", 1.2f, false);
            else PrimaryVoice.Swing(characterBody, stage, Set.Length - 1,
                stage == Set.Length - 1 ? "Atk3" : "Atk1", 0.7f);
        }

        // impale trigger: nearest suspended target within catch radius.
        private static CharacterBody HeldInFront(CharacterBody self, Ray aim)
        {
            CharacterBody pick = null;
            // The 7.5 start acts as the catch radius. Distance is the 3D gap between core
            // positions, and the closest body wins.
            float best = 7.5f;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                // Skips missing bodies, the caster itself, bodies without the suspended buff, and
                // anything Combat.TargetBody rejects.
                if (!b || b == self || !PainBuffs.Suspended || !b.HasBuff(PainBuffs.Suspended) || !Combat.TargetBody(b, self))
                {
                    continue;
                }
                float d = Vector3.Distance(b.corePosition, self.corePosition);
                if (d < best) { best = d; pick = b; }
            }
            return pick;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // While airborne and not flying, the fall speed is capped at 1.5 m/s, and horizontal
            // speed loses 10% on each tick that the cap applies.
            if (isAuthority && air && characterMotor && !PainFlight.Flying(characterBody))
            {
                Vector3 v = characterMotor.velocity;
                if (v.y < -1.5f)
                    characterMotor.velocity = new Vector3(v.x * 0.9f, -1.5f, v.z * 0.9f);
            }

            // lunge drives horizontal speed until the hit, then damps it.
            if (isAuthority && lunge != Vector3.zero && characterMotor)
            {
                // Lunge speed is forced every tick until contact; on the first tick after,
                // horizontal speed drops to 20% so the body stops at the target.
                if (fixedAge < hitAge)
                {
                    Vector3 v = characterMotor.velocity;
                    characterMotor.velocity = new Vector3(lunge.x, v.y, lunge.z);
                }
                else
                {
                    lunge = Vector3.zero;
                    Vector3 v = characterMotor.velocity;
                    characterMotor.velocity = new Vector3(v.x * 0.2f, v.y, v.z * 0.2f);
                }
            }

            if (!swung && fixedAge >= swingAt) { swung = true; Snd.Sfx(spec.swing, gameObject); }

            // Shows the delayed receiver for the rest of the state. Its hit time is counted from
            // now and kept at least 0.02 s.
            if (recvDelay > 0f && fixedAge >= recvDelay)
            {
                recvDelay = 0f;
                CharVisual viz = CharVisual.Find(characterBody);
                if (viz) viz.ShowReceiver(duration - fixedAge + 0.1f, false, null,
                    Mathf.Max(0.02f, hitAge - fixedAge), 0.55f, false, 0f);
            }

            // Runs once. Damage runs on the server; Weight (hit stop, shake, effects) runs on
            // every copy.
            if (!fired && fixedAge >= hitAge)
            {
                fired = true;
                // The ranged air push skips this call and strikes below, after pushFrom and
                // pushEnd are set.
                if (NetworkServer.active && !(spec.push && air && AirRanged && !OldChain)) Strike();
                Weight();

                if (isAuthority)
                {
                    // Records where the combo continues and when this strike will end, and gates
                    // the next primary press until the chain fraction of duration plus a tick and
                    // a half.
                    nextStage = (stage + 1) % Set.Length;
                    lastAir = air;
                    lastEnd = Time.time + Mathf.Max(0f, duration - fixedAge);
                    M1Gate.Set(characterBody, enterFixed + duration * ChainFrac + Time.fixedDeltaTime * 1.5f);
                    // A chain after Impale continues at stage 1, skipping the normal opener.
                    if (impale)
                    {
                        nextStage = 1;
                    }
                }

                if (spec.push)
                {
                    CharVisual viz = CharVisual.Find(characterBody);
                    // Push effects start at the left hand bone, or at the body core if there is no
                    // visual.
                    Transform wrist = viz ? viz.Bone("l hand") : null;
                    Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
                    Vector3 at = wrist ? wrist.position : characterBody.corePosition;
                    if (air && AirRanged && !OldChain)
                    {
                        pushFrom = at;
                        // pushFrom and pushEnd must be set before Strike, because AirPush.Server
                        // reads them.
                        pushEnd = AirPush.End(characterBody, GetAimRay(), at);
                        Fx.Local(AirPushFx.Prefab, at, 1f, pushEnd);
                        if (NetworkServer.active) Strike();
                    }
                    else if (coilPush)
                    {
                        Fx.Local(PainFx.Wave, at, CoilPushWave, at + fwd, 1020f);
                    }
                    else
                    {
                        Fx.Local(PainFx.Wave, at, air ? 6f : 3f, at + fwd, 1020f);
                    }
                }
            }

            // air strike that reaches the ground hands back to the ground chain.
            if (isAuthority && air && fired && fixedAge > 0.08f && characterMotor
                && characterMotor.isGrounded && !PainFlight.Flying(characterBody))
            {
                // Landing ends the gesture and resets the memory, so the next press opens the
                // ground chain at stage 0.
                CharVisual vz = CharVisual.Find(characterBody);
                if (vz && gest != null) vz.EndGesture(gest, 0.1f);
                lastEnd = Time.time;
                lastAir = false;
                nextStage = 0;
                outer.SetNextStateToMain();
                return;
            }

            // Presses made before BufferFrom of duration are not queued.
            bool early = isAuthority && click.Queue(inputBank.skill1, fixedAge > duration * BufferFrom);
            if (early) queued = true;

            // Sprinting after the hit cancels the tail but keeps the combo position for a later
            // press.
            if (isAuthority && fired && characterBody.isSprinting)
            {
                lastEnd = Time.time + Mathf.Max(0f, duration - fixedAge);
                nextStage = (stage + 1) % Set.Length;
                outer.SetNextStateToMain();
                return;
            }

            // Moving after the hit lifts the ground slow once, unless a chain is already queued.
            if (isAuthority && fired && !queued && !slowLifted
                && inputBank.moveVector.sqrMagnitude > 0.04f)
            {
                slowLifted = true;
                ComboSlow.Set(characterBody, 0f, -1f);
            }

            // Ends at full duration. A buffered press ends it earlier, once the hit has fired and
            // ChainFrac of duration has passed.
            if (isAuthority &&
                (fixedAge >= duration || (queued && fired && fixedAge >= duration * ChainFrac)))
            {
                lastEnd = Time.time;
                lastAir = air;
                nextStage = impale ? 1 : (stage + 1) % Set.Length;
                if (queued)
                {
                    // The new instance reads nextStage in OnEnter; chained changes its start frame
                    // and blend.
                    outer.SetNextState(new Taijutsu { chained = true });
                }
                else
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        /// <summary>
        /// True only for the second air hit, and only with HardKick2 on.
        /// </summary>
        private bool Kick2 { get { return air && !impale && stage == 1 && HardKick2; } }

        // nearest live body in the front strike area.
        private CharacterBody ThrustTarget()
        {
            CharacterBody self = characterBody;
            if (!self) return null;
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Picks the closest live body in the front area by squared distance between cores;
            // null if there is none.
            CharacterBody best = null; float bestSqr = 1e9f;
            foreach (HurtBox h in Combat.Front(self, self.footPosition, fwd,
                Tuning.M1Reach.Value + 0.6f, 62f, -1.2f, 3.2f))
            {
                CharacterBody b = h && h.healthComponent ? h.healthComponent.body : null;
                if (!b || !h.healthComponent.alive) continue;
                float sqr = (b.corePosition - self.corePosition).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = b; }
            }
            return best;
        }

        /// <summary>
        /// load rises from 'from' to 1 by the hit, then lunge rises over 0.18 s. Example: at the
        /// hit the back lean is 11 degrees with a 0.07 dip; 0.18 s later it is 3 degrees with no
        /// dip.
        /// </summary>
        private static void PushLoad(CharVisual cv, float w, Gesture g, float hitAt, float from = 0f)
        {
            if (!cv || w <= 0.001f) return;
            Vector3 fwd = cv.Fwd, side = Vector3.Cross(Vector3.up, fwd);
            float t = g.Age;
            float load = Mathf.Lerp(from, 1f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / Mathf.Max(0.05f, hitAt))));
            float lunge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - hitAt) / 0.18f));
            float back = Mathf.Lerp(PushLean * load, PushLeanHold, lunge);
            float dip = PushDip * load * (1f - lunge);

            cv.KneeDip(dip, w);
            Transform spine1 = cv.Bone("spine1");
            if (spine1) spine1.rotation = Quaternion.AngleAxis(back * w, side) * spine1.rotation;
        }

        /// <summary>
        /// The left hand reaches out from 35% to 90% of arm length over the 0.09 s before the hit,
        /// with its weight rising over the first 60% of the wind-up. The pole keeps the elbow low
        /// and out.
        /// </summary>
        private static void PushArm(CharVisual cv, float w, Gesture g, float hitAt)
        {
            if (!cv || w <= 0.001f) return;
            Vector3 fwd = cv.Fwd, side = Vector3.Cross(Vector3.up, fwd);
            Transform left = cv.Bone("l upperarm"), right = cv.Bone("r upperarm");
            Transform elbow = cv.Bone("l forearm"), wrist = cv.Bone("l hand");
            if (!left || !right || !elbow || !wrist) return;

            float reach = (elbow.position - left.position).magnitude + (wrist.position - elbow.position).magnitude;
            Vector3 shoulders = (left.position + right.position) * 0.5f + Vector3.down * 0.1f;
            float t = g.Age;
            float charge = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - (hitAt - 0.09f)) / 0.09f));
            float radius = Mathf.Lerp(0.35f, 0.9f, charge) * reach;
            float weight = w * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / Mathf.Max(0.04f, hitAt * 0.6f)));

            cv.ArmTo("l",
                     shoulders + fwd * radius + Vector3.up * 0.03f,
                     left.position + Vector3.down * 0.6f - side * 0.35f + fwd * 0.1f,
                     weight);
        }

        /// <summary>
        /// Shared by CoilPushLoad and CoilPushArm so the spine and the arm reach full thrust
        /// together.
        /// </summary>
        private static float ThrustRamp(float a, float hitAt)
        {
            // Ramps 0 to 1 over the CoilPushThrust seconds that end at the hit. Example: a hit at
            // 0.44 with 0.09 ramps from 0.35 to 0.44.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((a - (hitAt - CoilPushThrust)) / CoilPushThrust));
        }
        /// <summary>
        /// wind fills over the first 55% of the time before the thrust window and twists the spine
        /// by up to CoilPushYaw; that twist unwinds as the thrust ramps in.
        /// </summary>
        private static void CoilPushLoad(CharVisual cv, float w, Gesture g, float hitAt)
        {
            if (!cv || w <= 0.001f) return;
            Vector3 side = Vector3.Cross(Vector3.up, cv.Fwd);
            float t = g.Age;
            float wind = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / Mathf.Max(0.05f, (hitAt - CoilPushThrust) * 0.55f)));
            float thrust = ThrustRamp(t, hitAt);
            float recover = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - hitAt) / 0.2f));
            // Lean goes from a back lean of CoilPushBackLean while winding, to PushLean at the
            // thrust, then settles to PushLeanHold.
            float back = Mathf.Lerp(Mathf.Lerp(0f, -CoilPushBackLean, wind), PushLean, thrust);
            back = Mathf.Lerp(back, PushLeanHold, recover);
            float coil = CoilPushYaw * wind * (1f - thrust);

            cv.KneeDip(PushDip * Mathf.Max(wind * 0.6f, thrust) * (1f - recover), w);
            Transform spine1 = cv.Bone("spine1");
            // The yaw and lean are applied on top of the animated spine rotation, not instead of
            // it.
            if (spine1) spine1.rotation =
                Quaternion.AngleAxis(-coil * w, Vector3.up)
                * Quaternion.AngleAxis(back * w, side)
                * spine1.rotation;
        }

        /// <summary>
        /// The hand moves from a charge point beside the shoulder to a point past the shoulders at
        /// CoilPushReach of arm length, while the pole swings from behind the arm to below it.
        /// </summary>
        private static void CoilPushArm(CharVisual cv, float w, Gesture g, float hitAt)
        {
            if (!cv || w <= 0.001f) return;
            Vector3 fwd = cv.Fwd, side = Vector3.Cross(Vector3.up, fwd);
            Transform left = cv.Bone("l upperarm"), right = cv.Bone("r upperarm");
            Transform elbow = cv.Bone("l forearm"), wrist = cv.Bone("l hand");
            if (!left || !right || !elbow || !wrist) return;

            float reach = (elbow.position - left.position).magnitude + (wrist.position - elbow.position).magnitude;
            Vector3 shoulders = (left.position + right.position) * 0.5f + Vector3.down * 0.1f;
            float t = g.Age;
            float thrust = ThrustRamp(t, hitAt);
            float weight = w * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / Mathf.Max(0.04f, (hitAt - CoilPushThrust) * 0.45f)));

            Vector3 charge = left.position + Vector3.down * 0.22f + fwd * 0.12f + side * 0.1f;
            Vector3 past = shoulders + fwd * (CoilPushReach * reach) + Vector3.up * CoilPushUp + side * CoilPushSide;
            Vector3 limp = left.position + Vector3.down * 0.35f - side * 0.3f - fwd * 0.55f;
            Vector3 point = left.position + Vector3.down * 0.6f - side * 0.35f + fwd * 0.1f;
            cv.ArmTo("l", Vector3.Lerp(charge, past, thrust), Vector3.Lerp(limp, point, thrust), weight);
        }

        // right arm mirrors the left arm across the body's mid plane, released after the hit.
        private static void MirrorRightArm(CharVisual cv, float w, Gesture g, float hitAt)
        {
            if (!cv || w <= 0.001f || AirMirror <= 0f) return;
            Transform lU = cv.Bone("l upperarm"), rU = cv.Bone("r upperarm");
            Transform lF = cv.Bone("l forearm"), lW = cv.Bone("l hand");
            if (!lU || !rU || !lF || !lW) return;
            Vector3 rightAxis = rU.position - lU.position;
            if (rightAxis.sqrMagnitude < 1e-5f) return;
            rightAxis.Normalize();
            Vector3 mid = (lU.position + rU.position) * 0.5f;
            // Reflects a point across the plane through the shoulder midpoint; a point 0.2 m
            // toward the right shoulder maps to 0.2 m toward the left.
            System.Func<Vector3, Vector3> mir = p => p - 2f * Vector3.Dot(p - mid, rightAxis) * rightAxis;
            float t = g.Age;
            // The mirror fades out over MirrorRelease seconds after the hit.
            float weight = w * AirMirror
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - hitAt) / MirrorRelease)));
            cv.ArmTo("r", mir(lW.position), mir(lF.position), weight);
        }

        // cut: the left hand rises to a high point, then sweeps down across to the low opposite side.
        private static void CutPose(CharVisual cv, float w, Gesture g, float hitAt)
        {
            if (!cv || w <= 0.001f) return;
            Vector3 fwd = cv.Fwd, side = Vector3.Cross(Vector3.up, fwd);
            Transform left = cv.Bone("l upperarm"), right = cv.Bone("r upperarm"), hand = cv.Bone("l hand");
            if (!left || !right || !hand) return;
            float t = g.Age;
            // The hand rises until inW and then sweeps for CutIn. Example: hitAt 0.28 rises over 0
            // to 0.19 s, sweeps over 0.19 to 0.28 s, and releases after 0.36 s over 0.22 s.
            float inW = Mathf.Max(0.03f, hitAt - CutIn);
            float inT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / inW));
            float outT = Mathf.Clamp01((t - inW) / CutIn);
            // Ease-out, so the sweep starts fast and settles into the low point.
            outT = 1f - (1f - outT) * (1f - outT);
            float rel = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - hitAt - CutFollow) / CutOut));
            float keep = w * (1f - rel);
            cv.KneeDip(CutDip * Mathf.Max(inT * (1f - outT * 0.3f), 0f), keep);
            Transform spine1 = cv.Bone("spine1");
            if (spine1) spine1.rotation =
                Quaternion.AngleAxis((CutCoil * inT * (1f - outT) - CutUnwind * outT) * keep, Vector3.up)
                * Quaternion.AngleAxis((CutLean * outT - CutBack * inT * (1f - outT)) * keep, side)
                * spine1.rotation;

            Vector3 shoulders = (left.position + right.position) * 0.5f;
            Vector3 high = shoulders + side * CutHighR + Vector3.up * CutHighU - fwd * CutHighB;
            Vector3 low = shoulders - side * 0.8f + Vector3.down * 0.62f + fwd * 0.5f;
            // The sweep bulges forward by up to 0.45 at its midpoint through the sine term.
            Vector3 arc = Vector3.Lerp(high, low, outT) + fwd * (Mathf.Sin(outT * Mathf.PI) * 0.45f);
            // Until the sweep starts, the hand lerps from where the animation put it toward the
            // high point.
            Vector3 target = outT > 0f ? arc : Vector3.Lerp(hand.position, high, inT);
            Vector3 pole = Vector3.Lerp(shoulders + fwd * CutPoleF + Vector3.up * CutPoleU + side * CutPoleR,
                left.position - side * 0.45f + Vector3.down * 0.25f + fwd * 0.1f, outT);
            cv.ArmTo("l", target, pole, keep);
        }

        // thrust: right hand drives from a cocked point to full extension, left hand follows behind it.
        private static void ThrustPose(CharVisual cv, float w, Gesture g, float hitAt)
        {
            if (!cv || w <= 0.001f) return;
            ShinraCharge.Square(cv, w);
            Vector3 fwd = cv.Fwd, side = Vector3.Cross(Vector3.up, fwd);
            Transform rU = cv.Bone("r upperarm"), lU = cv.Bone("l upperarm");
            if (!rU || !lU) return;
            float t = g.Age;
            // Same phase layout as CutPose: rise until inW, extend over ThrustIn with ease-out,
            // hold for ThrustHold, release over ThrustOut.
            float inW = Mathf.Max(0.02f, hitAt - ThrustIn);
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / inW));
            float at = Mathf.Clamp01((t - inW) / ThrustIn); at = 1f - (1f - at) * (1f - at);
            float release = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - hitAt - ThrustHold) / ThrustOut));
            float keep = w * (1f - release);

            Vector3 shoulders = (rU.position + lU.position) * 0.5f;
            Vector3 cocked = rU.position + side * 0.3f + Vector3.up * 0.06f - fwd * 0.4f;
            Vector3 extended = shoulders + fwd * 0.85f + Vector3.down * 0.08f + side * 0.5f;
            Vector3 reach = Vector3.Lerp(cocked, extended, at);
            Vector3 support = reach - fwd * 0.24f - side * 0.1f + Vector3.down * 0.03f;
            // Both arms start from a hanging point half a metre below the shoulder. The left hand
            // follows 0.24 behind the right.
            cv.ArmTo("r", Vector3.Lerp(rU.position + Vector3.down * 0.5f, reach, rise),
                    rU.position + side * 0.45f + Vector3.down * 0.35f, keep, Vector3.up, fwd);
            cv.ArmTo("l", Vector3.Lerp(lU.position + Vector3.down * 0.5f, support, rise),
                    lU.position - side * 0.3f + Vector3.down * 0.4f, keep, Vector3.up, fwd);

            Transform spine1 = cv.Bone("spine1");
            // The spine twists from -16 degrees while cocked to +10 at full extension, and its
            // lean moves from -6 to +10 degrees.
            if (spine1) spine1.rotation =
                Quaternion.AngleAxis((-16f * (1f - at) * rise + 10f * at) * keep, Vector3.up)
                * Quaternion.AngleAxis((10f * at * keep - 6f * (1f - at) * rise * keep), side) * spine1.rotation;
        }

        /// <summary>
        /// Local hit feedback. It repeats the hit search on every copy, independently of Strike, so
        /// effects appear without waiting on the server.
        /// </summary>
        private void Weight()
        {
            CharacterBody me = characterBody;
            if (!me) return;

            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            List<HurtBox> hits;
            if (impale)
            {
                hits = new List<HurtBox>();
                CharacterBody target = impaleTarget ? impaleTarget.GetComponent<CharacterBody>() : null;
                if (target && target.mainHurtBox) hits.Add(target.mainHurtBox);
            }
            else if (air)
            {
                hits = Combat.Cone(me, me.corePosition, GetAimRay().direction, Tuning.M1Reach.Value + 0.8f, 60f);
            }
            else
            {
                hits = Combat.Front(me, me.footPosition, fwd, Tuning.M1Reach.Value, 62f, -1.2f, 3.2f);
            }
            int connect = hits.Count;

            // hit stop on a landed strike.
            if (connect > 0 && gest != null)
                gest.Pause(impale ? HitStopImpale
                    : coilPush ? CoilPushHitStop
                    : spec.push ? HitStopFinisher : Kick2 ? Kick2Stop : HitStop);

            // camera shake, biggest on impale and the finisher.
            if (connect > 0 && me.hasEffectiveAuthority)
            {
                Vector3 at = me.corePosition + fwd;
                // Only the copy with effective authority creates the shake.
                Wave wave = new Wave { amplitude = impale ? 2.2f : spec.push ? 0.9f : Kick2 ? Kick2Shake : 0.35f, frequency = impale ? 34f : 28f };
                ShakeEmitter.CreateSimpleShakeEmitter(at, wave, impale ? 0.22f : spec.push ? 0.16f : Kick2 ? Kick2ShakeT : 0.08f, 12f, true);
            }

            // local impact bursts on up to four struck bodies.
            if (connect > 0)
            {
                // done counts only hurtboxes with a health component, so at most four get bursts,
                // dust or spray.
                int done = 0;
                foreach (HurtBox h in hits)
                {
                    if (h && h.healthComponent)
                    {
                        if (done++ < 4)
                        {
                            Vector3 at = OnBody(h, me);
                            CharacterBody vb = h.healthComponent.body;

                            if (coilPush) Fx.Local(PushImpactFx.Prefab, at, PushImpactFx.Size, at + fwd);
                            else if (!impale) Fx.Local(PainFx.Burst, at, spec.push ? 0.55f
                                : Kick2 ? Kick2Burst : spec.kick || spec.cut ? 0.5f : 0.32f,
                                at + fwd);
                            if (!air && vb) PainFx.GroundDust(vb.footPosition + fwd * 0.2f, fwd,
                                spec.push ? 1.1f : 0.6f, spec.push ? 2 : 1, spec.push ? 5f : 3f);
                            if (impale) ImpaleSpray(at, fwd);
                        }
                    }
                }

                if (coilPush)
                {
                    // CoilPushSfx is comma-separated, and empty names are skipped.
                    foreach (string n in CoilPushSfx.Split(','))
                    {
                        if (n.Length > 0) Snd.Sfx(n, gameObject);
                    }
                }
                else if (!impale)
                {
                    Snd.Sfx(spec.push ? "PushHit" : "Hit", gameObject);
                }
                if (Kick2) { Snd.Sfx("Impact", gameObject); Snd.Sfx("PushHit", gameObject); }
                else if (impale) Snd.Sfx("ImpaleHit", gameObject);
            }

            // ground push kicks up dust in a fan in front of us.
            if (spec.push && !air)
            {
                Vector3 c = me.footPosition + fwd * 1.6f;
                for (int k = 0; k < 5; k++)
                {
                    // Angles are (k/5 - 0.5) × 2 radians: -57.3, -34.4, -11.5, 11.5 and 34.4
                    // degrees around forward.
                    Vector3 d = Quaternion.AngleAxis((k / 5f - 0.5f) * 2f * Mathf.Rad2Deg, Vector3.up) * fwd;
                    PainFx.GroundDust(c + d * 0.8f, d, 0.8f, 1, 6f);
                }
                // With coilPush, the miss sound plays only when nothing was hit.
                if (!coilPush) Snd.Sfx("Shinra1", gameObject);
                else if (connect == 0) Snd.Sfx(CoilPushMiss, gameObject);
            }

            // In the air, the push hops back 4 and up 5 m/s; other hits keep at least 3.5 m/s
            // upward to hold the body up during the combo.
            if (isAuthority && air && characterMotor && !PainFlight.Flying(characterBody))
            {
                Vector3 v = characterMotor.velocity;
                if (spec.push)
                    characterMotor.velocity = new Vector3(0f, 0f, 0f) - fwd * 4f + Vector3.up * 5f;
                else
                    characterMotor.velocity = new Vector3(v.x, Mathf.Max(v.y, 3.5f), v.z);
            }
        }

        // hit point on the victim's body, nudged toward the attacker.
        private static Vector3 OnBody(HurtBox h, CharacterBody me)
        {
            CharacterBody b = h && h.healthComponent ? h.healthComponent.body : null;
            if (!b) return Combat.Point(h, me.corePosition);
            Vector3 mid = b.corePosition;
            Vector3 to = me.corePosition - mid; to.y = 0f;
            // Example: a body of radius 2 gets its effect 0.9 m from its core toward the attacker;
            // the offset is capped at 1.2 m.
            return mid + (to.sqrMagnitude > 0.01f ? to.normalized : Vector3.zero) * Mathf.Min(b.radius * 0.45f, 1.2f);
        }

        // Impale payoff: blood and violet particle spray.
        private static void ImpaleSpray(Vector3 at, Vector3 fwd)
        {
            // Forty forward-biased blood particles in alternating colours, then 12 slow dark ones
            // and 14 violet ones in all directions.
            for (int k = 0; k < 40; k++)
            {
                Vector3 d = (fwd * Random.Range(0.6f, 1.2f) + Random.insideUnitSphere * 0.6f + Vector3.up * Random.Range(-0.1f, 0.4f)).normalized;
                Fx.One(PainFx.DustPool, at + fwd * 0.2f, d * Random.Range(4f, 12f), Random.Range(0.3f, 0.7f), Random.Range(0.45f, 0.8f), 0f, k % 2 == 0 ? Blood : Blood2);
            }
            for (int k = 0; k < 12; k++)
                Fx.One(PainFx.DustPool, at, Random.insideUnitSphere * 2.5f, Random.Range(0.7f, 1.2f), 0.5f, 0f, Blood2);
            for (int k = 0; k < 14; k++)
                Fx.One(PainFx.DustPool, at, Random.onUnitSphere * Random.Range(3f, 7f), Random.Range(0.25f, 0.5f), 0.35f, 0f, new Color(0.62f, 0.3f, 1f, 1f));
        }

        /// <summary>
        /// Impale and push return first, so in the air stage 2 (the push) returns M1Hit5 before the
        /// stage checks.
        /// </summary>
        private float Coef
        {
            get
            {
                if (impale) return Tuning.M1Impale.Value;
                if (spec != null && spec.push) return Tuning.M1Hit5.Value;
                if (air)
                {
                    if (stage == 0) return Tuning.M1Hit2.Value;
                    if (stage == 1) return Tuning.M1Hit3.Value;
                    return Tuning.M1Hit5.Value;
                }
                switch (stage)
                {
                    case 0: return Tuning.M1Hit1.Value;
                    case 1: return Tuning.M1Hit2.Value;
                    case 2: return Tuning.M1Hit3.Value;
                    case 3: return Tuning.M1Hit4.Value;
                    default: return Tuning.M1Hit5.Value;
                }
            }
        }

        // server-side damage and knockback for the strike.
        private void Strike()
        {
            CharacterBody me = characterBody;
            Vector3 fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // Crit is rolled once and shared by every target of this strike.
            bool crit = me.RollCrit();
            int landed = 0;
            List<HurtBox> hits;
            if (impale && impaleTarget)
            {
                hits = new List<HurtBox>();
                CharacterBody target = impaleTarget.GetComponent<CharacterBody>();
                if (target && target.mainHurtBox) hits.Add(target.mainHurtBox);
            }
            else if (air)
            {
                hits = Combat.Cone(me, me.corePosition, GetAimRay().direction, Tuning.M1Reach.Value + 0.8f, 60f);
            }
            else
            {
                hits = Combat.Front(me, me.footPosition, fwd, Tuning.M1Reach.Value, 62f, -1.2f, 3.2f);
            }

            foreach (HurtBox h in hits)
            {
                Vector3 point = Combat.Point(h, me.corePosition);
                // Example labels: ground stage 2 gives "M1.3", air stage 1 gives "M1.air2".
                Combat.Source = impale ? "M1.impale" : "M1." + (air ? "air" : "") + (stage + 1);
                CharacterBody victim = h.healthComponent ? h.healthComponent.body : null;
                if (Combat.Deal(me, h, point, Coef, Tuning.M1Proc.Value, crit, Vector3.zero,
                    DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Primary))
                {
                    landed++;
                    // Hit sparks for landed non-impale, non-coil hits; the coil push uses its own
                    // impact effect in Weight.
                    if (!impale && !coilPush)
                        Fx.Emit(Fx.Hit, OnBody(h, me), spec.push ? 1.4f : Kick2 ? Kick2Spark : spec.kick || spec.cut ? 1.25f : 1f, fwd);
                    if (victim && h.healthComponent.alive)
                    {
                        if (spec.push)
                        {
                            // A finisher that lands repels along forward, lifted in the air or
                            // almost flat on the ground.
                            PainGravity.Repel(me, victim,
                                air ? (fwd + Vector3.up * 0.35f).normalized * Tuning.M1Launch.Value * FinisherKnock
                                    : (fwd + Vector3.up * 0.05f).normalized * FinisherSlide,
                                0.8f, 0.8f, DamageSource.Primary, "M1.push", true);
                        }
                        else if (impale)
                        {
                            // Impale carries the victim and draws the effect from the right hand
                            // to the victim.
                            PainGravity.Carry(victim, Tuning.BanshoCarry.Value);
                            CharVisual viz = CharVisual.Find(me);
                            Transform hand = viz ? viz.Bone("r hand") : null;
                            Vector3 from = hand ? hand.position : me.corePosition + fwd * 0.5f + Vector3.up * 0.2f;
                            Fx.EmitRoot(PainFx.Impale, victim.corePosition, victim.radius, from, 0f, victim.gameObject);
                        }
                        else if (!PainGravity.Held(victim))
                        {
                            // Bodies already held by the gravity system get no knockback. Other
                            // hits get 220 force, halved in the air.
                            HealthComponent hc = h.healthComponent;
                            if (Kick2)
                            {
                                Vector3 aim = GetAimRay().direction;
                                if (Kick2Recoil > 0f)
                                    PainGravity.Repel(me, victim, aim.normalized * Kick2Recoil, 0f, 0f, DamageSource.Primary, "M1.kick2", true);
                                else
                                    hc.TakeDamageForce((aim + Vector3.up * Kick2Lift).normalized * Kick2Force, true, false);
                            }
                            else
                            {
                                hc.TakeDamageForce(fwd * 220f * (air ? 0.5f : 1f), true, false);
                            }
                        }
                    }
                }
            }

            if (spec.push && air && AirRanged && !OldChain)
            {
                // Passes the health components hit in the cone to AirPush.Server together with the
                // beam ends.
                HashSet<HealthComponent> struck = new HashSet<HealthComponent>();
                foreach (HurtBox h in hits)
                {
                    if (h && h.healthComponent) struck.Add(h.healthComponent);
                }
                AirPush.Server(me, pushFrom, pushEnd, crit, struck, Coef);
            }

            if (landed > 0 && Tuning.Verbose.Value)
                Plugin.Log.LogInfo("PAIN_M1 landed " + landed);
            if (Tuning.Verbose.Value)
                Plugin.Log.LogInfo("PAIN_M1 " + Combat.Source + " targets=" + hits.Count + " landed=" + landed);
        }

        public override void OnExit()
        {
            // The slow is kept when the next state is another strike, so a chain does not flicker
            // back to normal speed.
            if (!(outer.nextState is Taijutsu)) ComboSlow.Set(characterBody, 0f, -1f);
            base.OnExit();
        }

        // wind-up holds until the hit; afterwards the tail is freely cancelable.
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Before the hit only PrioritySkill can interrupt; after the hit, anything can.
            return fired ? InterruptPriority.Any : (fixedAge < hitAge ? InterruptPriority.PrioritySkill : InterruptPriority.Skill);
        }

        /// <summary>
        /// Write order must match OnDeserialize exactly; stage is sent as one byte.
        /// </summary>
        public override void OnSerialize(NetworkWriter w) { base.OnSerialize(w); w.Write((byte)stage); w.Write(yaw);w.Write(air); w.Write(impale); w.Write(impaleTarget); }
        public override void OnDeserialize(NetworkReader r) { base.OnDeserialize(r); stage = r.ReadByte(); yaw = r.ReadSingle(); air = r.ReadBoolean();impale = r.ReadBoolean(); impaleTarget = r.ReadGameObject(); }
    }
}
