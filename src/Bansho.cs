/*
 * Implements a charged pull skill in two states: a charge state that moves through three levels by
 * hold time, and a release state that drags enemies toward the caster and damages them when they
 * arrive. The charge state gets its level by comparing fixedAge with ShinraL2Time and
 * ShinraL3Time. It releases when the button is let go, or at ShinraL3Time plus 1.6 seconds. At
 * that point the authority builds a BanshoRelease that carries the mass flag, aim, level and
 * chosen targets, and passes it to the state machine. The release state serializes those fields
 * and, on the server, starts one pull per target after 0.05 seconds. BigPose adds a level-3 pose
 * and effects, and StunHide hides stun children on suspended bodies.
 */
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
    /// <summary>
    /// 万象葬送 充填。短押し=狙った単体を引き寄せる。長押し=段階に応じて周囲の敵を
    /// まとめて引き寄せる (段階2=縮小半径・上限MidMax / 段階3=全半径・全上限)。
    /// </summary>
    public sealed class BanshoCharge : BaseSkillState
    {
        /// <summary>
        /// Gesture started in OnEnter, kept so OnExit can end it unless the next state is
        /// BanshoRelease.
        /// </summary>
        Gesture gest;
        /// <summary>
        /// Set once the release is built, so later ticks in this state never build a second
        /// BanshoRelease.
        /// </summary>
        bool decided;
        /// <summary>
        /// Level last announced with sound and a flash; starting at 1 makes the first cue the step
        /// to level 2.
        /// </summary>
        int shownLevel = 1;

        // 段階2の半径倍率と上限体数
        public static float MidRadiusFrac = 0.5f;
        /// <summary>
        /// The level 2 cap is the smaller of this and BanshoPullMax, e.g. 8 against a max of 12
        /// gives 8, against 5 gives 5.
        /// </summary>
        public static int MidMax = 8;
        /// <summary>
        /// When true and BanshoLevelRadius exists, its value is added to every level's radius in
        /// RadiusFor.
        /// </summary>
        public static bool UseLevelRadius = true;
        // 充填中に右腕を上げる動作の位置
        public static float RaiseUp = 0.32f;
        public static float RaiseFwd = 0.5f;
        /// <summary>
        /// RightRaise attaches RaiseArm as the charge gesture's post step; KeepRightArm separately
        /// sets keepArmR on it.
        /// </summary>
        public static bool RightRaise = false;
        public static bool KeepRightArm = true;
        /// <summary>
        /// Level 3 uses the full BanshoPullRadius, lower levels scale it by MidRadiusFrac, then the
        /// optional flat bonus is added: radius 30, fraction 0.5 and bonus 4 give 19 at level 2 and
        /// 34 at level 3.
        /// </summary>
        public static float RadiusFor(int lv) => Tuning.BanshoPullRadius.Value * (lv >= 3 ? 1f : MidRadiusFrac)
            + (UseLevelRadius && Tuning.BanshoLevelRadius != null ? Tuning.BanshoLevelRadius.Value : 0f);
        public static int MaxFor(int lv) => lv >= 3 ? Tuning.BanshoPullMax.Value : Mathf.Min(MidMax, Tuning.BanshoPullMax.Value);

        // 今放った場合の引き寄せ対象 (解放時と同じ集合)
        public List<GameObject> TargetsNow()
        {
            // Makes the same choice FixedUpdate makes at release, so callers can preview who would
            // be pulled now; the mass path also overwrites BanshoRelease.LastInRange.
            int lv = Level;
            if (lv >= 2)
            {
                return BanshoRelease.MassTargets(characterBody, RadiusFor(lv), MaxFor(lv));
            }
            var list = new List<GameObject>();
            var cb = BanshoRelease.SingleTarget(characterBody, GetAimRay());
            if (cb) list.Add(cb.gameObject);
            return list;
        }

        // 充填段階 (1=単体、ShinraL2Time以降=複合、ShinraL3Time以降=複合増幅)
        public int Level => fixedAge >= Tuning.ShinraL3Time.Value ? 3 : fixedAge >= Tuning.ShinraL2Time.Value ? 2 : 1;
        /// <summary>
        /// True from level 2 on, which switches both selection and pulling to the many-target path.
        /// </summary>
        public bool Mass => Level >= 2;
        public float Held => fixedAge;

        /// <summary>
        /// The charge gesture plays only when a visual with the clip exists; without one the state
        /// still charges and releases.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(2f);
            var visual = CharVisual.Find(characterBody);
            if (visual && visual.Anim && visual.Anim["cmr10"])
            {
                // 充填姿勢: 最大段階までかけて構えを再生する
                float L3 = Mathf.Max(0.32f, Tuning.ShinraL3Time.Value);
                // Plays frames 0 to 12 over L3 seconds, the level-3 time floored at 0.32 so a tiny
                // threshold still animates; the 30 second duration runs past the automatic release
                // unless ShinraL3Time is set very high.
                gest = new Gesture
                {
                    clip = "cmr10", startF = 0f, endF = 12f, playSeconds = L3,
                    duration = 30f, fadeIn = 0.2f, fadeOut = 0.12f, fullBodyWhenStill = false,
                };
                // Captured so the post callback reads the live fixedAge; at 0.5 seconds into an L3
                // of 1 second the raise progress is 0.5.
                var self = this;
                if (RightRaise) gest.post = (cv, w) => RaiseArm(cv, w, Mathf.Clamp01(self.fixedAge / L3)); // 最大段階で上げ終える
                if (KeepRightArm) gest.keepArmR = true;
                visual.PlayGesture(gest, 0.2f);
            }
        }

        // 右腕を前上方へ上げる
        static void RaiseArm(CharVisual cv, float w, float u)
        {
            // Returns early at near-zero blend weight or when the bone is missing, leaving the arm
            // to the normal animation.
            if (!cv || w <= 0.001f) return;
            var up = cv.Bone("r upperarm");
            if (!up) return;
            var fwd = cv.Fwd;
            // With a horizontal fwd, Cross(up, fwd) points to the caster's right in Unity's axes.
            var side = Vector3.Cross(Vector3.up, fwd);
            // SmoothStep eases the progress so the raise starts and ends slowly; the gesture
            // weight then scales it, so u 0.5 and w 1 give 0.5.
            float a = w * Mathf.SmoothStep(0f, 1f, u);
            // The first point sits in front of and above the shoulder; the second sits out to the
            // side and below, in the same argument slot BigPose fills with its pole point.
            cv.ArmTo("r", up.position + fwd * RaiseFwd + Vector3.up * RaiseUp + side * 0.06f,
                up.position + side * 0.45f + Vector3.down * 0.15f, a);
        }

        /// <summary>
        /// The level cues run on every peer, but only the authority, and only before deciding, goes
        /// on to build the release.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            int lv = Level;
            // Plays one sound and one hand flash each time the level changes, larger at level 3.
            if (lv != shownLevel)
            {
                shownLevel = lv;
                Snd.Sfx(lv >= 3 ? "ChargeFull" : "ChargeStep", gameObject);
                // 段階の節目に手元でひと光る
                var vis = CharVisual.Find(characterBody);
                var hand = vis ? vis.Bone("r hand") : null;
                // Falls back to the body core when the hand bone cannot be found.
                Fx.Local(PainFx.Burst, hand ? hand.position : characterBody.corePosition,
                    lv >= 3 ? 0.9f : 0.55f, characterBody.corePosition);
            }
            // Non-authority peers and ticks after the decision stop here; the actual state change
            // comes from SetNextState below.
            if (!isAuthority || decided) return;
            // 離すか、最大段階から1.6秒経ったら放つ
            if (!Down() || fixedAge >= Tuning.ShinraL3Time.Value + 1.6f)
            {
                decided = true;
                var ray = GetAimRay();
                // The level is cast to a byte because OnSerialize writes it as one.
                var rel = new BanshoRelease { mass = Mass, aimDir = ray.direction, level = (byte)lv };
                // Radius and cap are computed for every level, but a single release uses them only
                // in the log text.
                float range = RadiusFor(lv);
                int cap = MaxFor(lv);
                // Targets are chosen here on the authority and sent with the state, so every peer
                // works from the same list.
                if (rel.mass) rel.targets = BanshoRelease.MassTargets(characterBody, range, cap);
                else
                {
                    var one = BanshoRelease.SingleTarget(characterBody, ray);
                    if (one) rel.targets.Add(one.gameObject);
                }
                // 複合は通常より長いクールダウン / 引き対象ゼロならストックを返す
                if (rel.mass && activatorSkillSlot)
                    activatorSkillSlot.rechargeStopwatch -= Mathf.Max(0f, Tuning.BanshoMassCooldown.Value - Tuning.BanshoCooldown.Value) * (lv >= 3 ? 1f : 0.5f);
                // Subtracting from rechargeStopwatch lengthens the wait: with mass cooldown 12 and
                // normal 6, level 3 adds 6 seconds and level 2 adds 3. If no target was found,
                // AddOneStock returns the used charge.
                if (rel.targets.Count == 0 && activatorSkillSlot) activatorSkillSlot.AddOneStock();
                // CapBites rises only when more enemies were in range than the cap, MassReleases
                // on every mass release, giving a running ratio; LastInRange comes from the
                // MassTargets call just above.
                Plugin.Log.LogInfo("PAIN_BANSHO " + (rel.mass
                    ? "hold360 level=" + lv + " radius=" + range.ToString("0")
                    : "single") + " targets=" + rel.targets.Count
                    + (rel.mass ? " inRange=" + BanshoRelease.LastInRange + " cap=" + cap + (BanshoRelease.LastInRange > cap ? " CAPPED" : "") + " capBites=" + (BanshoRelease.LastInRange > cap ? ++BanshoRelease.CapBites : BanshoRelease.CapBites) + "/" + ++BanshoRelease.MassReleases : "")
                    + " held=" + fixedAge.ToString("0.00"));
                // OnExit then sees BanshoRelease as the next state and leaves the charge gesture
                // running for the release to follow.
                outer.SetNextState(rel);
            }
        }

        /// <summary>
        /// A set TestHeld that returns true counts as holding; otherwise the third skill button
        /// decides, and a missing input bank reads as released.
        /// </summary>
        bool Down()
        {
            if (TestHeld != null && TestHeld()) return true;
            return inputBank && inputBank.skill3.down;
        }
        /// <summary>
        /// Static hook shared by every instance; null unless assigned, so only real input is read.
        /// </summary>
        public static Func<bool> TestHeld;

        public override void OnExit()
        {
            var visual = CharVisual.Find(characterBody);
            // 解放へ移る場合はここでジェスチャーを終わらせない
            if (visual && gest != null && !(outer.nextState is BanshoRelease))
                visual.EndGesture(gest, 0.1f);
            base.OnExit();
        }

        /// <summary>
        /// Only interrupts of PrioritySkill or higher can replace the charge.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    /// <summary>放つ。単体は術者の前へ、複合は術者の周囲のリングへ引き寄せ、到着時にダメージ。</summary>
    public sealed class BanshoRelease : BaseSkillState
    {
        /// <summary>
        /// Filled by BanshoCharge on the authority or by OnDeserialize; entries may be destroyed
        /// before Pull runs, which Pull checks.
        /// </summary>
        public List<GameObject> targets = new List<GameObject>();
        public bool mass;
        public byte level = 1; // 複合の充填段階
        /// <summary>
        /// World aim at release time; its vertical part is dropped before turning the body.
        /// </summary>
        public Vector3 aimDir;
        /// <summary>
        /// Makes Pull run at most once and switches the interrupt priority to Any afterwards.
        /// </summary>
        bool fired;
        Gesture gest;
        // 対象ごとの期限(Time.fixedTime)。期限内は寄せ位置を変える
        public static readonly Dictionary<CharacterBody, float> DrawIn = new Dictionary<CharacterBody, float>();
        public static int LastInRange, CapBites, MassReleases; // 半径内の対象数 / 上限で切った回数 / 複合解放回数
        /// <summary>
        /// Gap between the caster's edge and the inner ring, added before the target's own radius.
        /// </summary>
        public static float BanshoRingGap = 2.2f;
        // 担がれた敵を持ち上げる量
        public static float ImpaleUp = 1.2f, ImpaleOut = 0.6f, ImpaleSide = 0.5f, ImpaleClear = 1.2f;

        /// <summary>最大段階で専用ポーズと演出を使う</summary>
        public static bool UseBigPose = true;
        /// <summary>
        /// The authority leaves after 0.55 seconds, while the gesture may run 0.65 seconds or
        /// BigPose.Len.
        /// </summary>
        float duration = 0.55f;

        public override void OnEnter()
        {
            base.OnEnter();
            characterBody.SetAimTimer(1.5f);
            StartAimMode(0.8f, false);
            // Only horizontal aim turns the body; a nearly vertical aim leaves the facing
            // unchanged.
            var dir = aimDir; dir.y = 0;
            if (characterDirection && dir.sqrMagnitude > 0.001f) characterDirection.forward = dir.normalized;
            var visual = CharVisual.Find(characterBody);
            // Level 3 always comes from a mass charge, so the big pose replaces the mass visuals
            // and sounds.
            bool bigPose = UseBigPose && level >= 3;
            if (visual && visual.Anim && visual.Anim["cmr10"])
            {
                // Continues the clip from frame 12, where the charge pose stopped, to 27 in 0.3
                // seconds, with a tail to frame 44.
                gest = new Gesture
                {
                    clip = "cmr10", startF = 12f, endF = 27f, playSeconds = 0.3f,
                    tailF = 44f, tailSeconds = 0.3f, duration = bigPose ? BigPose.Len : 0.65f, fadeIn = bigPose ? 0.05f : 0.04f, fadeOut = bigPose ? 0.2f : 0.15f,
                    fullBodyWhenStill = false,
                };
                // The post callback gets this gesture's own Age, so BigPose timing follows the
                // gesture rather than the state.
                if (bigPose) { var g0 = gest; gest.post = (cv, w) => BigPose.Apply(cv, w, g0.Age); }
                visual.PlayGesture(gest, 0.04f);
            }
            StunHide.Ensure();                                              // 放つ中もスタン表示は抑止
            // The level-3 path plays its own effects and voice and returns, skipping the normal
            // release sound.
            if (bigPose)
            {
                BigPose.Effects(characterBody, aimDir);
                Snd.Voice(characterBody, "BanshoMass", 1.2f, false, 1, false);
                return;
            }
            Snd.Sfx(mass ? "BanshoMass" : "Bansho", gameObject);
            Snd.Voice(characterBody, mass ? "BanshoMass" : "Bansho", 1.2f, !mass, mass ? 1 : 0, false);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Pull waits 0.05 seconds and runs only on the server; fired is still set on other
            // peers so their interrupt priority drops to Any too.
            if (!fired && fixedAge >= 0.05f) { fired = true; if (NetworkServer.active) Pull(); }
            // Only the authority ends the state; other peers follow the networked state machine.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        /// <summary>
        /// Shared filter for both selections and for Pull: a live body that is not the caster,
        /// passes Combat.TargetBody, is not already captured by PainGravity and is visible from the
        /// caster's core.
        /// </summary>
        static bool Eligible(CharacterBody self, CharacterBody cb) =>
            cb && cb != self && Combat.TargetBody(cb, self) && !PainGravity.Captured(cb) && Combat.Visible(self.corePosition, cb.corePosition);

        /// <summary>単体の引き寄せ対象 = 視線判定で当たった敵、無ければ狙いの円錐内で拾う</summary>
        public static CharacterBody SingleTarget(CharacterBody self, Ray ray)
        {
            CharacterBody best = null;
            float bestScore = float.MaxValue;
            float range = Tuning.BanshoRange.Value;
            // The ray reaches 30 units past range, but the body it hits must still lie within
            // range of the caster itself.
            if (Combat.AimHit(ray, self, range + 30f, out var hit, true))
            {
                var hb = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                var hcb = hb && hb.healthComponent ? hb.healthComponent.body : null;
                if (hcb && Eligible(self, hcb) && Vector3.Distance(hcb.corePosition, self.corePosition) <= range)
                    return hcb;
            }
            // Fallback scan: any eligible body within range and within 9 degrees of the aim line.
            foreach (var cb in CharacterBody.readOnlyInstancesList)
            {
                if (!Eligible(self, cb)) continue;
                var to = cb.corePosition - ray.origin;
                float distance = Vector3.Distance(cb.corePosition, self.corePosition);
                if (distance > range) continue;
                float angle = Vector3.Angle(to, ray.direction);
                if (angle > 9f) continue;
                // Each degree weighs as much as 30 units: 3 degrees at 10 units scores 10, while 1
                // degree at 60 units scores 9 and wins.
                float score = angle * 3f + distance * 0.1f; // 狙いに合い、近い方を優先
                if (score < bestScore) { bestScore = score; best = cb; }
            }
            return best;
        }

        /// <summary>
        /// Uses the full tuned radius and cap with no level bonus.
        /// </summary>
        public static List<GameObject> MassTargets(CharacterBody self)
            => MassTargets(self, Tuning.BanshoPullRadius.Value, Tuning.BanshoPullMax.Value);

        /// <summary>複合の対象。半径と上限体数は呼び出し側から渡す(段階で切替)。距離順。</summary>
        public static List<GameObject> MassTargets(CharacterBody self, float range, int max)
        {
            var scored = new List<KeyValuePair<float, GameObject>>();
            foreach (var cb in CharacterBody.readOnlyInstancesList)
            {
                if (!Eligible(self, cb)) continue;
                float distance = Vector3.Distance(cb.corePosition, self.corePosition);
                if (distance > range) continue;
                scored.Add(new KeyValuePair<float, GameObject>(distance, cb.gameObject));
            }
            // Counts every body inside the radius before the cap, which the charge log compares
            // with the cap.
            LastInRange = scored.Count;
            scored.Sort((a, b) => a.Key.CompareTo(b.Key));
            var list = new List<GameObject>();
            // Keeps the nearest max bodies; a max of zero or less returns an empty list.
            foreach (var kv in scored) { if (list.Count >= max) break; list.Add(kv.Value); }
            return list;
        }

        // 術者の周囲のリング上の行先。地上の敵は地面へ下ろし、浮いている敵は術者の胸の高さに置く。
        static Vector3 RingPoint(CharacterBody self, CharacterBody cb, Vector3 bearing, float extra = 0f)
        {
            // Clamped to 0.4..4 so tiny or huge bodies still get a usable ring spacing.
            float radius = Mathf.Clamp(cb.radius, 0.4f, 4f);
            // Caster radius 1, gap 2.2, target radius 1.5 and ring-1 extra 2.2 put the point 6.9
            // units from the caster's feet along the bearing.
            var p = self.footPosition + bearing * (self.radius + BanshoRingGap + radius + extra);
            // Bodies without a character motor count as flying and go 1 unit above the caster's
            // core, skipping the ground probe.
            bool flight = !cb.characterMotor;
            float half = cb.corePosition.y - cb.footPosition.y;
            if (flight) { p.y = self.corePosition.y + 1f; return p; }
            // 接地点へ下ろす(当たらなければ術者の足元の高さ)
            if (Physics.Raycast(p + Vector3.up * 4f, Vector3.down, out var hit, 10f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                p.y = hit.point.y;
            else p.y = self.footPosition.y;
            // The result is a core height: floor plus the body's core-to-foot height, at least
            // 0.3, plus 0.5 clearance.
            return p + Vector3.up * (Mathf.Max(0.3f, half) + 0.5f);
        }

        /// <summary>
        /// Each eligible target gets a PainGravity pull whose destination is a function rather than
        /// a fixed point, so it can follow the caster.
        /// </summary>
        void Pull()
        {
            var self = characterBody;
            var flat = Aim.Flat(aimDir);
            // started counts pulls that began; index counts every target, skipped ones included.
            int started = 0, index = 0;
            float dist = Tuning.BanshoHoldDistance.Value;
            int count = targets.Count;
            // 複合 = 行先を術者の周囲のリングに割り当てる
            if (mass)
            {
                var slots = new List<Vector2>(); // x=リング番号 y=狙い方向からの角度
                foreach (var go in targets)
                {
                    var cb = go ? go.GetComponent<CharacterBody>() : null;
                    if (!cb || !Eligible(self, cb)) continue;
                    var v = Aim.Flat(cb.corePosition - self.corePosition);
                    // A target right on the caster takes the aim direction instead.
                    if (v.sqrMagnitude < 0.01f) v = flat;
                    float myYaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
                    // The angle from aim is scaled by 5/12, packing enemies from all around into
                    // the front: directly behind at 180 maps to 75, one at 90 maps to 37.5.
                    float off = Mathf.DeltaAngle(myYaw, Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg) * (5f / 12f);
                    // 同じリングで角度が近すぎる場合は左右へずらし、埋まれば外側のリングへ
                    int ring = 0; float a = off;
                    // Up to 24 tries: in each round of 8, steps 0 to 6 try +18, -18, +36, -36,
                    // +54, -54, +72 from the base angle, clamped to ±80, and step 7 moves one ring
                    // out at the base angle; a slot counts as crowded within 18 degrees on the
                    // same ring.
                    for (int guard = 0; guard < 24; guard++)
                    {
                        bool crowd = false;
                        foreach (var s in slots)
                            if (Mathf.Abs(s.x - ring) < 0.5f && Mathf.Abs(Mathf.DeltaAngle(s.y, a)) < 18f) { crowd = true; break; }
                        if (!crowd) break;
                        int round = guard % 8;
                        if (round == 7) { ring++; a = off; }
                        else a = Mathf.Clamp(off + (round % 2 == 0 ? 1 : -1) * 18f * (round / 2 + 1), -80f, 80f);
                    }
                    slots.Add(new Vector2(ring, a));
                    var bearing = Quaternion.Euler(0f, myYaw + a, 0f) * Vector3.forward;
                    float extra = ring * 2.2f; // 外側のリングほど遠く
                    // With the caster gone the destination becomes the target's own position, and
                    // Vector3.zero once the target is gone too.
                    Func<Vector3> dest = () => (self && cb) ? RingPoint(self, cb, bearing, extra) : (cb ? cb.corePosition : Vector3.zero);
                    // Mass pulls pass 0.06 where single pulls pass BanshoHold, and suspend false
                    // instead of true.
                    var g = PainGravity.Pull(self, cb, dest, Tuning.BanshoSpeed.Value, 0.06f, DamageSource.Utility, "X.mass", OnArrive, suspend: false);
                    // Effects and the PathActors notice happen only when PainGravity.Pull returned
                    // a component.
                    if (g) { started++; Fx.Emit(PainFx.Pull, self.corePosition + v.normalized * 0.8f + Vector3.up * 0.2f, 0.7f, cb.corePosition); PathActors.NotifyPull(self, cb, g); }
                }
                Plugin.Log.LogInfo("PAIN_BANSHO pull hold360 started=" + started + "/" + targets.Count);
                return;
            }
            foreach (var go in targets)
            {
                var cb = go ? go.GetComponent<CharacterBody>() : null;
                // Skipped targets still advance index so spacing stays tied to list position.
                if (!cb || !Eligible(self, cb)) { index++; continue; }
                // 複数対象なら手の前で円状にずらす
                Vector3 side = Vector3.zero;
                if (mass && count > 1)
                {
                    float th = (float)index / count * Mathf.PI * 2f;
                    float sr = Mathf.Min(1.6f, 0.5f + count * 0.12f);
                    side = new Vector3(Mathf.Cos(th) * sr, Mathf.Sin(th) * sr * 0.45f, Mathf.Sin(th) * sr * 0.5f);
                }
                float lift = cb.characterMotor ? 0.35f : 0.8f;
                Func<Vector3> dest = () =>
                {
                    if (!self) return cb ? cb.corePosition : Vector3.zero;
                    // Forward follows the caster's live aim when it has an input bank, else the
                    // aim at release.
                    var fwd = Aim.Flat(self.inputBank ? self.inputBank.aimDirection : flat);
                    var right = Vector3.Cross(Vector3.up, fwd);
                    float r = cb ? Mathf.Clamp(cb.radius, 0.4f, 4f) : 0.6f;
                    // While the DrawIn deadline holds, the target is kept 0.45 in front instead of
                    // BanshoHoldDistance.
                    bool fading = cb && DrawIn.TryGetValue(cb, out var until) && Time.fixedTime < until;
                    float push = fading ? 0.45f : dist;            // 前へ出す量
                    // With r 1, a normal hold shifts 1.5 to the right and a drawn-in target 1.25.
                    float sideShift = fading ? 0.8f + r * 0.45f : 0.9f + r * 0.6f; // 横へずらす量
                    var p = mass ? self.corePosition + fwd * (dist + r) + Vector3.up * lift
                        : self.corePosition + fwd * (self.radius + push + r) + right * sideShift
                            + Vector3.up * Mathf.Max(0f, r - 1f) * 0.5f + right * side.x + Vector3.up * side.y + fwd * side.z;
                    var grav = cb ? PainGravity.Get(cb) : null;
                    // 担がれている敵は持ち上げ、地面から離す
                    if ((fading || (grav && grav.carry)) && !mass)
                    {
                        // Carried or drawn-in targets move up, out and right by the Impale
                        // amounts; the ground probe then keeps the core at least r plus
                        // ImpaleClear above the floor.
                        p += Vector3.up * ImpaleUp + fwd * ImpaleOut + right * ImpaleSide;
                        if (Physics.Raycast(p + Vector3.up, Vector3.down, out var hit, r + ImpaleClear + 1.5f,
                                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                            p.y = Mathf.Max(p.y, hit.point.y + r + ImpaleClear);
                    }
                    return p;
                };
                // The tag X or X.mass travels with the pull and is read back in OnArrive.
                var g = PainGravity.Pull(self, cb, dest, Tuning.BanshoSpeed.Value, Tuning.BanshoHold.Value + (mass ? 0.2f : 0f), DamageSource.Utility, mass ? "X.mass" : "X",
                    OnArrive, suspend: true);
                if (g)
                {
                    started++;
                    Fx.Emit(PainFx.Pull, self.corePosition + flat * 0.8f + Vector3.up * 0.2f, 1f, cb.corePosition);
                    Fx.EmitRoot(PainFx.Hold, cb.corePosition, mass ? 0.55f : 1f, cb.corePosition, Tuning.BanshoHold.Value + 0.9f, cb.gameObject);
                    PathActors.NotifyPull(self, cb, g);
                }
                index++;
            }
            Plugin.Log.LogInfo("PAIN_BANSHO pull mass=" + mass + " started=" + started + "/" + targets.Count);
        }

        /// <summary>
        /// Passed as each pull's arrival callback; sets Combat.Source before dealing BanshoDamage
        /// so the hit carries the pull's tag plus ".arrive".
        /// </summary>
        static void OnArrive(PainGravity g)
        {
            if (!g || !g.owner || !g.body || !g.body.mainHurtBox) return;
            Combat.Source = g.sourceTag + ".arrive";
            Combat.Deal(g.owner, g.body.mainHurtBox, g.Core, Tuning.BanshoDamage.Value, 0.5f, false, Vector3.zero,
                DamageType.Generic, null, DamageColorIndex.Default, DamageSource.Utility);
            // Only single-target arrivals get the burst.
            if (g.sourceTag != "X.mass") Fx.Emit(PainFx.Burst, g.Core, 0.5f, g.Core + Vector3.up);
        }

        /// <summary>
        /// Once the pull has run, any state may interrupt; before that only priority skills.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => fired ? InterruptPriority.Any : InterruptPriority.PrioritySkill;

        /// <summary>
        /// Field order must match OnDeserialize: mass, aim, level, a one-byte count, then each
        /// target.
        /// </summary>
        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(mass);
            w.Write(aimDir);
            w.Write(level);
            w.Write((byte)targets.Count);
            foreach (var t in targets) w.Write(t);
        }
        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            mass = r.ReadBoolean();
            aimDir = r.ReadVector3();
            level = r.ReadByte();
            int n = r.ReadByte();
            targets.Clear();
            // Targets that do not resolve on this peer are dropped, so the list can be shorter
            // than the count.
            for (int i = 0; i < n; i++) { var go = r.ReadGameObject(); if (go) targets.Add(go); }
        }
    }

    /// <summary>最大段階の解放ポーズ: 両腕を突き出して保持し、最後に引き戻す。</summary>
    public static class BigPose
    {
        /// <summary>
        /// Degrees each arm turns outward from forward; zero or less uses a straight reach pulled
        /// inward by InTo.
        /// </summary>
        public static float Spread = 25f;
        /// <summary>
        /// Seconds; also serves as the release gesture length at level 3.
        /// </summary>
        public static float Len = 0.75f;
        public static float Thrust = 0.1f;
        /// <summary>
        /// HoldEnd and DrawEnd are gesture ages in seconds bounding the pull-back.
        /// </summary>
        public static float HoldEnd = 0.34f;
        public static float DrawEnd = 0.56f;
        /// <summary>
        /// Fraction of the arm's current length used for the reach point.
        /// </summary>
        public static float Reach = 0.97f;
        public static float InTo = 0.12f;
        public static float DrawBack = 0.5f;
        public static float ChestDrop = 0.06f;
        public static float LeanBack = 5f;

        /// <summary>
        /// Thrust eases 0 to 1 over Thrust seconds and draw eases 0 to 1 between HoldEnd and
        /// DrawEnd; at age 0.45 draw is (0.45 - 0.34) / 0.22 = 0.5.
        /// </summary>
        public static void Apply(CharVisual v, float w, float age)
        {
            if (!v || w <= 0.001f) return;
            var fwd = v.Fwd;
            var side = Vector3.Cross(Vector3.up, fwd);
            float thrust = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / Thrust));
            float draw = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((age - HoldEnd) / (DrawEnd - HoldEnd)));
            v.LevelHead(w, true);
            var spine = v.Bone("spine1");
            if (spine && LeanBack != 0f)
                spine.rotation = Quaternion.AngleAxis(-LeanBack * thrust * (1f - draw * 0.6f) * w, side) * spine.rotation;
            foreach (var s in new[] { "l", "r" })
            {
                float sign = s == "l" ? -1f : 1f;
                var upper = v.Bone(s + " upperarm");
                var fore = v.Bone(s + " forearm");
                var hand = v.Bone(s + " hand");
                if (!upper || !fore || !hand) continue;
                var shoulder = upper.position;
                // Arm length is upper-to-fore plus fore-to-hand, measured from the current pose
                // each frame.
                float len = (fore.position - upper.position).magnitude + (hand.position - fore.position).magnitude;
                // Each arm turns outward by Spread, with the left arm negative.
                var dir = Spread > 0f ? Quaternion.AngleAxis(sign * Spread, Vector3.up) * fwd : fwd;
                var reach = Spread > 0f ? shoulder + dir * Reach * len + Vector3.down * ChestDrop
                    : shoulder + fwd * Reach * len - side * sign * InTo + Vector3.down * ChestDrop;
                var back = shoulder + fwd * (len * DrawBack) - side * sign * (InTo * 0.6f) + Vector3.down * (ChestDrop + 0.1f);
                // The hand goes from its animated spot to the reach point, then toward the
                // drawn-back point.
                var target = Vector3.Lerp(Vector3.Lerp(hand.position, reach, thrust), back, draw);
                var pole = shoulder + side * sign * 0.45f + Vector3.down * 0.35f - fwd * 0.2f;
                v.ArmTo(s, target, pole, w, Vector3.Lerp(dir, (fwd + Vector3.up).normalized, draw), Vector3.up);
            }
        }

        public static void Effects(CharacterBody b, Vector3 aim)
        {
            if (!b) return;
            var visual = CharVisual.Find(b);
            var left = visual ? visual.Bone("l hand") : null;
            var right = visual ? visual.Bone("r hand") : null;
            // Centers the effect between both hands, half a unit along the flat aim, or one unit
            // in front of the core when a hand bone is missing.
            var at = left && right ? (left.position + right.position) * 0.5f + Aim.Flat(aim) * 0.5f : b.corePosition + Aim.Flat(aim) * 1f;
            Fx.Local(PainFx.PullBig, b.corePosition, BanshoCharge.RadiusFor(3), at);
            // 専用音が無ければ複合音と衝撃音で代用
            if (Snd.Sfx("BanshoFull", b.gameObject) == 0u)
            {
                Snd.Sfx("BanshoMass", b.gameObject);
                Snd.Sfx("Impact", b.gameObject);
            }
        }
    }

    /// <summary>吊られている敵のスタン表示を隠す。</summary>
    public sealed class StunHide : MonoBehaviour
    {
        /// <summary>
        /// Single instance kept across scene loads by Ensure.
        /// </summary>
        static StunHide inst;

        public static void Ensure()
        {
            if (inst) return;
            var go = new GameObject("PainStunHide");
            DontDestroyOnLoad(go);
            inst = go.AddComponent<StunHide>();
        }

        void LateUpdate()
        {
            // Returns early when the Suspended buff is not defined.
            if (!PainBuffs.Suspended) return;
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || !b.HasBuff(PainBuffs.Suspended)) continue;
                var t = b.transform;
                for (int i = 0; i < t.childCount; i++)
                {
                    var child = t.GetChild(i);
                    // Any active direct child whose name contains "Stun", ignoring case, is
                    // switched off every frame; deeper children are left alone.
                    if (child && child.gameObject.activeSelf && child.name.IndexOf("Stun", StringComparison.OrdinalIgnoreCase) >= 0)
                        child.gameObject.SetActive(false);
                }
            }
        }
    }
}
