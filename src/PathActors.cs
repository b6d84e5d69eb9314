/*
 * Turns an aim into a placed, networked wanderer and builds what those wanderers need. Build makes
 * one network prefab per kind with Y-only rotation sync, clones a Beetle into an immovable Preta
 * guard body whose TakeDamage hook reports hits on linked guards, and creates the effect prefabs;
 * it must run before Spawn reads the prefab array. AimPoint, CursorPoint and Fallback derive a
 * point from the aim ray using Drop and Fits. Deploy then reshapes that point for each path, and
 * Spawn instantiates the actor on the server and sends a tag effect that PathTagFx reads on each
 * client to fill in owner, scale and revival. The Poof and Missile effect classes play the summon
 * smoke and a rocket flying along a quadratic curve.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace PainMod
{
    /// <summary>The six wandering kinds, one netted prefab per kind.</summary>
    public static class PathActors
    {
        /// <summary>
        /// Indexed by the ActorKind value cast to int and filled only by Build, so Spawn before
        /// Build finds a null entry.
        /// </summary>
        static readonly GameObject[] prefabs = new GameObject[6];
        /// <summary>
        /// WithdrawAll walks a ToArray copy of this list, so changes to it while actors withdraw do
        /// not break that loop.
        /// </summary>
        public static readonly List<PathActor> Live = new List<PathActor>();
        public static readonly List<GameObject> GuardBodies = new List<GameObject>();
        /// <summary>Key cursor command reach, metres.</summary>
        public static float CursorRange = 72f;
        /// <summary>
        /// Set by Build, so each of these stays null until Build has run.
        /// </summary>
        public static GameObject TagFx, MissileFx, BeamFx, BiteFx, SoulFx, AbsorbFx, SawFx,
            PoofFx, TongueFx;

        /// <summary>
        /// Capsule radius and height in metres, used by Fits to test standing room.
        /// </summary>
        const float CapR = 0.5f, CapH = 1.82f;

        public static void Build()
        {
            // Kind index k doubles as the prefab slot and as the kindId byte stored on the actor.
            for (var k = 0; k < 6; k++)
            {
                var holder = new GameObject("PainPath_" + (ActorKind)k);
                holder.AddComponent<NetworkIdentity>();
                var nt = holder.AddComponent<NetworkTransform>();
                // Sends the whole transform every 0.05 s, which is twenty times a second, syncs
                // rotation on the Y axis only and fully interpolates both movement and rotation on
                // receivers.
                nt.transformSyncMode = NetworkTransform.TransformSyncMode.SyncTransform;
                nt.sendInterval = 0.05f;
                nt.syncRotationAxis = NetworkTransform.AxisSyncMode.AxisY;
                nt.interpolateMovement = 1f;
                nt.interpolateRotation = 1f;
                var a = holder.AddComponent<PathActor>();
                a.kindId = (byte)k;
                // The networked clone becomes the prefab, so the temporary holder is destroyed and
                // the clone is registered in Plugin.NetworkPrefabs.
                prefabs[k] = R2API.PrefabAPI.InstantiateClone(holder, "PainPath_" + (ActorKind)k, true);
                Object.Destroy(holder);
                Plugin.NetworkPrefabs.Add(prefabs[k]);
            }
            // Guard failures are caught inside BuildPretaGuard, so the effect prefabs below are
            // still built.
            BuildPretaGuard();
            TagFx = Fx.MakeSignal("PainPathTag", g => g.AddComponent<PathTagFx>());
            MissileFx = Fx.MakeEffect("PainMissile", g => g.AddComponent<MissileFxC>());
            BeamFx = Fx.MakeEffect("PainBeam", g => g.AddComponent<BeamFxC>());
            BiteFx = Fx.MakeEffect("PainBite", g => g.AddComponent<BiteFxC>());
            SoulFx = Fx.MakeEffect("PainSoul", g => g.AddComponent<SoulFxC>());
            AbsorbFx = Fx.MakeEffect("PainAbsorb", g => g.AddComponent<AbsorbFxC>());
            SawFx = Fx.MakeEffect("PainSaw", g => g.AddComponent<SawFxC>());
            PoofFx = Fx.MakeEffect("PainPoof", g => g.AddComponent<PoofFxC>());
            TongueFx = Fx.MakeSignal("PainTongue", g => g.AddComponent<TongueFxC>());
        }

        /// <summary>The guard body Preta stands as: a Beetle clone with its model off,
        /// its hurt boxes turned into wide triggers and its motor stopped.</summary>
        static void BuildPretaGuard()
        {
            try
            {
                var beetle = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/BeetleBody");
                // Without the Beetle asset it logs and returns, leaving PretaGuardPrefab null and
                // adding no damage hook.
                if (!beetle)
                {
                    Plugin.Log.LogWarning("PAIN_PATHS no BeetleBody for the Preta guard");
                    return;
                }
                var body = R2API.PrefabAPI.InstantiateClone(beetle, "TellanixPainPretaGuardBody", true);
                // Renderers and models are switched off so the guard is invisible.
                foreach (var r in body.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
                foreach (var cm in body.GetComponentsInChildren<CharacterModel>(true)) cm.enabled = false;
                // Colliders that carry a HurtBox stay as triggers, and sphere ones are widened to
                // 3 m so they are easy to hit. All other colliders are disabled.
                foreach (var col in body.GetComponentsInChildren<Collider>(true))
                {
                    if (col.GetComponent<HurtBox>())
                    {
                        col.isTrigger = true;
                        if (col is SphereCollider sc) sc.radius = 3f;
                    }
                    else col.enabled = false;
                }
                // The kinematic motor is only looked for when a CharacterMotor exists.
                var motor = body.GetComponent<CharacterMotor>();
                if (motor)
                {
                    motor.enabled = false;
                    var kc = body.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
                    if (kc) kc.enabled = false;
                }
                var rb = body.GetComponent<Rigidbody>();
                if (rb) { rb.isKinematic = true; rb.useGravity = false; }
                var cb = body.GetComponent<CharacterBody>();
                // Huge health and regen with zero speed and damage keep the guard standing, still
                // and harmless.
                cb.baseMaxHealth = 1000000f;
                cb.baseRegen = 1000000f;
                cb.baseMoveSpeed = 0f;
                cb.baseDamage = 0f;
                cb.baseNameToken = "PAIN_PRETA_NAME";
                R2API.LanguageAPI.Add("PAIN_PRETA_NAME", "Preta Path");
                // Puts the guard on the player team.
                body.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
                PretaGuardPrefab = body;
                GuardBodies.Add(body);
                // Every TakeDamage call passes through here. When the damaged object has a
                // PretaGuardLink with an actor, and the damage has an attacker, the hit position
                // goes to GuardHit. The original damage always runs afterwards.
                On.RoR2.HealthComponent.TakeDamage += (orig, self, info) =>
                {
                    var l = self ? self.GetComponent<PretaGuardLink>() : null;
                    if (l && l.Actor && info != null && info.attacker)
                        l.Actor.GuardHit(info.position);
                    orig(self, info);
                };
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("PAIN_PATHS preta guard build " + e.Message);
            }
        }

        /// <summary>The first surface the aim ray hits, or - when the crosshair is on the
        /// sky - the nearest foe inside a forgiving cone.</summary>
        public static UnityEngine.Vector3 AimPoint(CharacterBody b, UnityEngine.Ray ray,
            PathId p, out GameObject target)
        {
            target = null;
            RaycastHit hit;
            // A surface within 70 m wins, and if it belongs to a hurt box its owner becomes the
            // target.
            if (Combat.AimHit(ray, b, 70f, out hit, true))
            {
                var hb = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                if (hb && hb.healthComponent) target = hb.healthComponent.gameObject;
                return hit.point;
            }
            // Sky case: keeps the targetable body within 60 m whose centre lies at the smallest
            // angle off the aim, starting from a 14 degree limit. A foe at 10 degrees beats one at
            // 12, and a foe at 20 degrees is never picked.
            float best = 14f;
            foreach (var cb in CharacterBody.readOnlyInstancesList)
            {
                if (!Combat.TargetBody(cb, b)) continue;
                var off = cb.corePosition - ray.origin;
                if (off.magnitude > 60f) continue;
                float ang = UnityEngine.Vector3.Angle(off, ray.direction);
                if (ang < best) { best = ang; target = cb.gameObject; }
            }
            // No foe in the cone gives a point 10 m from the ray origin along the flattened aim.
            if (!target) return ray.origin + Aim.Flat(ray.direction) * 10f;
            return target.GetComponent<CharacterBody>().footPosition;
        }

        /// <summary>Destination from the aim ray alone: the surface the crosshair lands
        /// on, or - when it lands on a face too steep to stand - ground dropped from
        /// points pulled back along the aim, then the nearest ground node. Outside
        /// CursorRange it refuses.</summary>
        public static bool CursorPoint(CharacterBody b, UnityEngine.Ray aim,
            out UnityEngine.Vector3 foot, out string why)
        {
            foot = default(UnityEngine.Vector3);
            why = "";
            if (!b) { why = "no body"; return false; }
            float range = CursorRange;
            var o = b.corePosition;
            Vector3 hit, wn = Vector3.zero;
            var away = -aim.direction;
            bool wall = false;
            RaycastHit h;
            // Casts 15 m past the range, so a surface just out of reach reports "beyond" instead
            // of "sky".
            if (Combat.AimHit(aim, b, range + 15f, out h, true))
            {
                hit = h.point;
                // Hurt-box hits leave the normal at zero, which fails the standable test and goes
                // straight to the pull-back search with offset 0 allowed.
                if (h.collider && !h.collider.GetComponent<HurtBox>())
                {
                    wn = h.normal;
                    // A normal with y at or below 0.55 is a face more than about 57 degrees from
                    // level.
                    wall = wn.y <= 0.55f;
                }
            }
            else { why = "crosshair on the sky"; return false; }
            // Distance is measured from the body's core, not its feet.
            if ((hit - o).magnitude > range)
            {
                why = "beyond " + range + " m";
                return false;
            }
            if (wn.y > 0.55f && Fits(hit)) { foot = hit; return true; }

            // Walls and roofs: look for ground under points pulled back toward the
            // camera, smallest offsets first, then the nearest ground node.
            float[] pullBack = new float[] { 0f, 0.9f, 2f, 3.5f };
            // Each probe starts at the hit, moved toward the camera by the offset and raised 0.5
            // m, then drops to ground. Dropped ground may lie up to 6 m past the range, which is
            // 78 m at the default 72.
            for (int i = 0; i < pullBack.Length; i++)
            {
                // On a wall the zero offset is skipped and probing starts 0.9 m back.
                if (wall && pullBack[i] == 0f) continue;
                Vector3 drop;
                if (!Drop(hit + away * pullBack[i] + Vector3.up * 0.5f, out drop)) continue;
                if ((drop - o).magnitude > range + 6f) continue;
                if (Fits(drop)) { foot = drop; return true; }
            }
            var ng = RoR2.SceneInfo.instance
                ? RoR2.SceneInfo.instance.groundNodes : null;
            if (ng)
            {
                // Last resort: the closest Human-hull ground node within 10 m of the hit, under
                // the same distance and clearance tests.
                var ni = ng.FindClosestNode(hit, RoR2.HullClassification.Human, 10f);
                if (ni != RoR2.Navigation.NodeGraph.NodeIndex.invalid &&
                    ng.GetNodePosition(ni, out var np))
                {
                    if ((np - o).magnitude <= range + 6f && Fits(np))
                    { foot = np; return true; }
                }
            }
            why = "no standing room near " + PainGravity.V(hit);
            return false;
        }

        /// <summary>Ground under an elevated head point: nothing at it (a ceiling),
        /// a surface below pointing up.</summary>
        static bool Drop(UnityEngine.Vector3 from, out UnityEngine.Vector3 ground)
        {
            // On failure ground is left equal to from.
            ground = from;
            int lm = (int)RoR2.LayerIndex.world.mask;
            // A start point already inside world geometry counts as a ceiling and is refused.
            if (UnityEngine.Physics.CheckSphere(from, 0.2f, lm,
                    UnityEngine.QueryTriggerInteraction.Ignore))
                return false;
            RaycastHit h;
            // Looks up to 60 m down and accepts only a surface whose normal y exceeds 0.5.
            if (!UnityEngine.Physics.Raycast(from, UnityEngine.Vector3.down, out h, 60f, lm,
                    UnityEngine.QueryTriggerInteraction.Ignore) || h.normal.y <= 0.5f)
                return false;
            ground = h.point;
            return true;
        }

        /// <summary>The actor's own column: a standing spot a wall's base leaves under the
        /// capsule is not one.</summary>
        static bool Fits(UnityEngine.Vector3 foot)
        {
            // Tests a capsule of radius 0.425 m with centres 0.7 m and 1.32 m above the foot,
            // which spans about 0.275 m to 1.745 m. The floor itself therefore does not count, and
            // true means no world geometry in that column.
            return !UnityEngine.Physics.CheckCapsule(foot + UnityEngine.Vector3.up * (CapR + 0.2f),
                foot + UnityEngine.Vector3.up * (CapH - CapR), CapR * 0.85f,
                (int)RoR2.LayerIndex.world.mask, UnityEngine.QueryTriggerInteraction.Ignore);
        }

        /// <summary>Nothing to point at: a clear ground spot ahead (visible from where the
        /// owner stands), or the ground a few metres ahead.</summary>
        public static Vector3 Fallback(CharacterBody b, Ray aim)
        {
            Vector3 o = b.footPosition;
            Vector3 dir = Aim.Flat(aim.direction);
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // Candidates in order: 5 m ahead and 2.5 m to one side, the same on the other side, 3
            // m straight ahead, then 3 m to the side. Each is dropped from 2 m up and must fit and
            // be in line of sight from the owner's core.
            foreach (var cand in new[] { o + dir * 5f + side * 2.5f,
                     o + dir * 5f - side * 2.5f, o + dir * 3f, o + side * 3f })
            {
                Vector3 g;
                if (Drop(cand + Vector3.up * 2f, out g) && Fits(g)
                    && Combat.Visible(b.corePosition, g + Vector3.up))
                    return g;
            }
            // When no candidate qualifies, it falls back to the ground below a point 3 m ahead,
            // searching up to 40 m down.
            return Combat.Ground(o + dir * 3f + Vector3.up * 2f, 40f);
        }

        public static void Deploy(CharacterBody owner, PathId p, Vector3 point,
            Vector3 aimDir, GameObject target, bool atCursor = false)
        {
            // Runs on the server only.
            if (!NetworkServer.active || !owner) return;
            var bodyT = target ? target.GetComponent<CharacterBody>() : null;
            var flat = Aim.Flat(aimDir);
            Vector3 where = point;
            Vector3 o = owner.footPosition;
            // True when nothing in the world lies between the owner and q, both sampled 1.5 m
            // above the feet.
            bool Open(Vector3 q) => !UnityEngine.Physics.Linecast(o + Vector3.up * 1.5f,
                q + Vector3.up * 1.5f, (int)RoR2.LayerIndex.world.mask,
                UnityEngine.QueryTriggerInteraction.Ignore);
            // Cursor placement keeps the chosen point as it is, except that a point within 3 m of
            // the owner (squared distance under 9) is moved to ground 4 m ahead.
            if (atCursor && p != PathId.Preta)
            {
                if ((where - o).sqrMagnitude < 9f)
                {
                    where = Combat.Ground(o + flat * 4f + Vector3.up * 2f, 30f);
                }
                // Naraka faces back toward the owner, others face the target's core, and without a
                // target they face along the aim.
                Vector3 fc = p == PathId.Naraka ? Aim.Flat(o - where)
                    : bodyT ? Aim.Flat(bodyT.corePosition - where) : flat;
                // Falls back to the aim direction when the facing vector is nearly zero.
                if (fc.sqrMagnitude < 0.01f) fc = flat;
                Spawn((ActorKind)p, owner, where, fc, bodyT, 1f, false);
                return;
            }
            // Points further than 38 m away are pulled in along the same line, so a point 50 m out
            // lands 38 m out.
            if ((where - o).sqrMagnitude > 38f * 38f)
                where = o + (where - o).normalized * 38f;
            // Preta ignores the aim point and stands 1.8 m to the side of the owner and 1.2 m
            // ahead.
            if (p == PathId.Preta)
            {
                where = o + Vector3.Cross(Vector3.up, flat) * 1.8f + flat * 1.2f;
            }
            // With a target, the point moves to the owner's side of the target: 9 m from it for
            // Naraka, 7 m for Animal and 6 m for Asura.
            if ((p == PathId.Asura || p == PathId.Naraka || p == PathId.Animal) && bodyT)
            {
                var back = Aim.Flat(o - bodyT.footPosition);
                where = bodyT.footPosition
                    + back * (p == PathId.Naraka ? 9f : p == PathId.Animal ? 7f : 6f);
            }
            // Side step. Under 5 m ahead of the owner, it goes 6 m ahead and 4 m to a side;
            // otherwise it shifts 3 m to a side. The first side is taken if the line from the
            // owner is clear, then the other side, and when neither is clear it still uses the
            // first.
            if (p == PathId.Asura || p == PathId.Animal)
            {
                Vector3 side = Vector3.Cross(Vector3.up, flat);
                float ahead = Vector3.Dot(where - o, flat);
                Vector3 baseAt = where;
                Vector3 Cand(float s) => ahead < 5f
                    ? o + flat * 6f + side * 4f * s
                    : baseAt + side * 3f * s;
                where = Open(Cand(1f)) ? Cand(1f)
                      : Open(Cand(-1f)) ? Cand(-1f) : Cand(1f);
            }
            // Every other path is snapped to ground from 2 m above, searching up to 40 m down.
            if (p != PathId.Human)        // the step back sets its own arrival height
                where = Combat.Ground(where + Vector3.up * 2f, 40f);
            Vector3 face = bodyT ? Aim.Flat(bodyT.corePosition - where) : flat;
            // Naraka discards the earlier point and stands 4.5 m beyond the target (or the aim
            // point) on the far side from the owner, shifted 2 m sideways, facing the owner.
            if (p == PathId.Naraka)
            {
                Vector3 fwd = bodyT ? bodyT.footPosition : point;
                var foe = Aim.Flat(fwd - o);
                where = Combat.Ground(fwd + foe * 4.5f
                    + Vector3.Cross(Vector3.up, foe) * 2f + Vector3.up * 2f, 40f);
                face = Aim.Flat(o - where);
            }
            Spawn((ActorKind)p, owner, where, face, bodyT, 1f, false);
        }

        public static PathActor Spawn(ActorKind k, CharacterBody owner, Vector3 at,
            Vector3 face, CharacterBody target, float scale, bool revival = false)
        {
            var go = Object.Instantiate(prefabs[(int)k], at, Quaternion.LookRotation(face, Vector3.up));
            var a = go.GetComponent<PathActor>();
            // These fields are set on the server before NetworkServer.Spawn, and clients receive
            // owner, scale and revival through the tag effect below.
            a.owner = owner;
            a.target = target;
            a.scaleMul = scale;
            a.revival = revival;
            NetworkServer.Spawn(go);
            // The owner's network id goes in genericUInt (0 when there is none). Scale goes in
            // genericFloat, negated for a revival, so a revival at scale 1.5 sends -1.5.
            EffectManager.SpawnEffect(TagFx, new EffectData
            {
                origin = at,
                rootObject = go,
                genericUInt = owner.networkIdentity ? owner.networkIdentity.netId.Value : 0,
                genericFloat = revival ? -scale : scale
            }, true);
            Plugin.Log.LogInfo("PAIN_PATHS spawned " + k + " at=" + PainGravity.V(at)
                + " target=" + (target ? PainGravity.Name(target) : "none"));
            return a;
        }

        public static void NotifyPull(CharacterBody owner, CharacterBody victim, PainGravity g)
        {
        }

        public static void WithdrawAll(CharacterBody owner)
        {
            // Server only.
            if (!NetworkServer.active) return;
            foreach (var a in Live.ToArray())
                if (a && a.owner == owner) a.Withdraw();
        }

        public static bool AnyLive(CharacterBody owner)
        {
            // Destroyed or null entries test false and are skipped.
            foreach (var a in Live)
                if (a && a.owner == owner) return true;
            return false;
        }

        /// <summary>
        /// Set only when BuildPretaGuard succeeds, otherwise null.
        /// </summary>
        public static GameObject PretaGuardPrefab;
    }

    public sealed class PretaGuardLink : MonoBehaviour
    {
        /// <summary>
        /// Read by the TakeDamage hook to route guard hits to the actor.
        /// </summary>
        public PathActor Actor;
    }

    /// <summary>Tag signal carrier: reads the owner and scale off the pulse
    /// (genericFloat below zero means the revival pulse).</summary>
    public sealed class PathTagFx : MonoBehaviour
    {
        private void Start()
        {
            var ec = GetComponent<EffectComponent>();
            var data = ec ? ec.effectData : null;
            var root = data != null ? data.rootObject : null;
            var a = root ? root.GetComponent<PathActor>() : null;
            var cat = root ? root.GetComponent<ChibakuSatellite>() : null;
            // A satellite that has no owner yet takes the body found under the pulse's network id.
            if (cat && !cat.owner)
            {
                var so = RoR2.Util.FindNetworkObject(new UnityEngine.Networking.NetworkInstanceId(data.genericUInt));
                if (so) cat.owner = so.GetComponent<CharacterBody>();
            }
            if (a)
            {
                var so = RoR2.Util.FindNetworkObject(new UnityEngine.Networking.NetworkInstanceId(data.genericUInt));
                // Keeps an owner that is already set, as on the server, and fills it in only when
                // it is missing.
                if (so) a.owner = a.owner ? a.owner : so.GetComponent<CharacterBody>();
                // Zero leaves the scale as it is. Any other value sets the magnitude, and a
                // negative value also marks a revival, so -1.5 gives scale 1.5 with revival.
                if (data.genericFloat != 0f)
                    a.scaleMul = UnityEngine.Mathf.Abs(data.genericFloat);
                if (data.genericFloat < 0f) a.revival = true;
            }
            // The carrier removes itself 0.2 s after reading the data.
            Destroy(gameObject, 0.2f);
        }
    }

    public sealed class PoofFxC : FxBase
    {
        protected override void Begin()
        {
            life = 1.2f;
            // Scale factor k is never below 0.5.
            float k = Mathf.Max(0.5f, data.scale);
            var s = Fx.Particles(transform, Fx.SmokeMat,
                new Color(0.92f, 0.92f, 0.95f, 0.9f), 1.3f * k, 0.9f, 3f * k, 60);
            var sh = s.shape;
            sh.radius = 0.5f * k;
            var m = s.main;
            // A slight negative gravity makes the smoke drift upward, and each puff starts at a
            // random angle across a full turn in radians.
            m.gravityModifier = -0.08f;
            m.startRotation = new UnityEngine.ParticleSystem.MinMaxCurve(0f, 6.28f);
            var so = s.sizeOverLifetime;
            so.size = new UnityEngine.ParticleSystem.MinMaxCurve(1f,
                UnityEngine.AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.5f));
            // Puff count is 22 times k clamped to 0.8 to 2.4, so k of 1 emits 22 and k of 3 emits
            // 53.
            s.Emit(Mathf.RoundToInt(22f * Mathf.Clamp(k, 0.8f, 2.4f)));
            // The extra burst plays only when genericFloat is 0 or 2.
            if (data.genericFloat == 0f || data.genericFloat == 2f)
                Fx.Local(PainFx.Burst, data.start, 0.8f * k,
                    data.start + Vector3.up, 0, null);
            RoR2.Util.PlaySound("Play_Pain_S_Summon", gameObject);
        }
    }

    public sealed class MissileFxC : FxBase
    {
        static UnityEngine.Mesh rocket;
        static UnityEngine.Material rocketMat;
        static UnityEngine.ParticleSystem trail, blast;
        UnityEngine.GameObject body;
        float flight;
        UnityEngine.Vector3 start, bend, end;
        bool boomed, muzzle;
        /// <summary>
        /// Loads the rocket mesh and both particle pools ahead of time. Begin repeats the same
        /// guarded loads, so whichever runs first creates them.
        /// </summary>
        public static void Warm()
        {
            if (!rocket && Media.HasModel("Rocket")) rocket = Rigs.PropMesh("Rocket", 0, out rocketMat);
            if (!trail) trail = Fx.Pool("PainMissileTrail", Fx.SmokeMat, 800, -0.05f,
                1f, UnityEngine.AnimationCurve.EaseInOut(0f, 0.4f, 1, 1.4f),
                Fx.Grad(0f, new Color(0.9f, 0.88f, 0.85f, 0.7f), 1f, new Color(0.7f, 0.7f, 0.72f, 0f)));
            if (!blast) blast = Fx.Pool("PainMissileBlast", Fx.Glow, 300, 0f, 3f,
                UnityEngine.AnimationCurve.Linear(0f, 1f, 1, 0.2f),
                Fx.Grad(0f, new Color(1f, 0.85f, 0.5f, 1f), 1f, new Color(1f, 0.4f, 0.1f, 0f)));
        }
        protected override void Begin()
        {
            // A negative genericFloat gives the 0.4 s plume effect. Otherwise it is the flight
            // time in seconds, at least 0.15.
            muzzle = data.genericFloat < 0f;      // negative holds mean the head's plume
            flight = Mathf.Max(0.15f, data.genericFloat);
            life = muzzle ? 0.4f : flight + 0.6f;
            // The rocket flies from origin to start, bending through the midpoint raised by a
            // quarter of the distance.
            start = data.origin; end = data.start;
            // Control point of a quadratic curve. With ends 20 m apart it sits 5 m above the
            // midpoint, and the rocket's peak at u = 0.5 is half that, 2.5 m above the midpoint.
            bend = (start + end) * 0.5f + Vector3.up * (0.25f * Vector3.Distance(start, end));
            {
                var pa = data.rootObject ? data.rootObject.GetComponent<PathActor>() : null;
                // Tells the actor at the root that it fired from the origin.
                if (pa) pa.Fired(data.origin);
            }
            if (!rocket && Media.HasModel("Rocket")) rocket = Rigs.PropMesh("Rocket", 0, out rocketMat);
            body = new UnityEngine.GameObject("rocket");
            body.transform.SetParent(transform, false);
            if (rocket)
            {
                var m = new UnityEngine.GameObject("mesh");
                m.transform.SetParent(body.transform, false);
                m.AddComponent<UnityEngine.MeshFilter>().sharedMesh = rocket;
                m.AddComponent<UnityEngine.MeshRenderer>().sharedMaterial = rocketMat;
                // Turns the mesh 90 degrees about X and scales it by 1.6.
                m.transform.localRotation = UnityEngine.Quaternion.Euler(90, 0, 0);
                m.transform.localScale = Vector3.one * 1.6f;
            }
            if (!trail) trail = Fx.Pool("PainMissileTrail", Fx.SmokeMat, 800, -0.05f,
                1f, UnityEngine.AnimationCurve.EaseInOut(0f, 0.4f, 1, 1.4f),
                Fx.Grad(0f, new Color(0.9f, 0.88f, 0.85f, 0.7f), 1f, new Color(0.7f, 0.7f, 0.72f, 0f)));
            if (!blast) blast = Fx.Pool("PainMissileBlast", Fx.Glow, 300, 0f, 3f,
                UnityEngine.AnimationCurve.Linear(0f, 1f, 1, 0.2f),
                Fx.Grad(0f, new Color(1f, 0.85f, 0.5f, 1f), 1f, new Color(1f, 0.4f, 0.1f, 0f)));
        }
        private void Update()
        {
            if (muzzle)                           // the Missile head's plume
            {
                // The plume bursts once at the origin, and every later frame returns without doing
                // anything.
                if (!boomed)
                {
                    boomed = true;
                    if (body) body.SetActive(false);
                    for (int i = 0; i < 6; i++)
                        Fx.One(blast, data.origin, UnityEngine.Random.insideUnitSphere * 3f,
                               UnityEngine.Random.Range(0.3f, 0.7f), 0.2f, 0);
                    for (int i = 0; i < 4; i++)
                        Fx.One(trail, data.origin, UnityEngine.Random.insideUnitSphere * 1.5f
                               + Vector3.up, 0.9f, 0.6f, 1f);
                }
                return;
            }
            // u is the fraction of flight time elapsed, clamped to 0 through 1.
            float u = Mathf.Clamp01(Age / flight);
            if (u < 1f && body)
            {
                // Standard quadratic Bezier through start, bend and end.
                var p = (1 - u) * (1 - u) * start + 2 * (1 - u) * u * bend + u * u * end;
                body.transform.position = p;
                // Blending the two control legs by u gives the curve's tangent direction, and
                // rotation is left alone once within 0.1 m of the end.
                if ((end - p).sqrMagnitude > 0.01f)
                    body.transform.rotation =
                        UnityEngine.Quaternion.LookRotation(UnityEngine.Vector3.Lerp(bend - start, end - bend, u).normalized);
                Fx.One(trail, p, UnityEngine.Random.insideUnitSphere * 0.4f, 0.9f, 0.7f, 1f);
            }
            // On arrival the rocket is hidden and the burst and hit sound play once; boomed stops
            // any repeat.
            if (u >= 1f && !boomed)
            {
                boomed = true;
                if (body) body.SetActive(false);
                for (int i = 0; i < 14; i++)
                    Fx.One(blast, end, UnityEngine.Random.insideUnitSphere * 7f,
                           UnityEngine.Random.Range(0.6f, 1.4f), 0.35f, 0);
                for (int i = 0; i < 6; i++)
                    Fx.One(trail, end, UnityEngine.Random.insideUnitSphere * 3f, 1.4f, 0.9f, 1f);
                RoR2.Util.PlaySound("Play_Pain_S_Hit", gameObject);
            }
        }
    }
}
