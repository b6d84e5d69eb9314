using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
    // C key: deploys the selected Path at the cursor hit. Path choice is authoritative from the
    // client state; the server spawns the Path's actor or effect.
    public sealed class PathDeploy : BaseSkillState
    {
        public byte path;
        public Vector3 point, aimDir;
        public GameObject target;
        public bool cursorOk;
        bool fired;
        Gesture gest;

        public override void OnEnter()
        {
            base.OnEnter();
            var sp = SixPaths.For(characterBody);
            if (isAuthority)
            {
                // Captured on entry and sent to the server, because AdvanceToReady changes
                // Selected right after.
                path = (byte)sp.Selected;
                Ray ray = GetAimRay();
                aimDir = ray.direction;
                point = PathActors.AimPoint(characterBody, ray, (PathId)path, out target);
                // Preta keeps the AimPoint result. Other Paths use the cursor hit or the fallback,
                // while still keeping the target from AimPoint.
                if (path != (byte)PathId.Preta)
                {
                    Vector3 cp; string why;
                    cursorOk = PathActors.CursorPoint(characterBody, ray, out cp, out why);
                    point = cursorOk ? cp : PathActors.Fallback(characterBody, ray);
                    if (!cursorOk) Plugin.Log.LogInfo("PAIN_PATHS cursor fallback: " + why);
                }
                // The cooldown starts on the authority at entry, before the server spawns
                // anything.
                sp.readyAt[path] = Time.time + sp.Cooldown((PathId)path);
                sp.lastDeployAt = Time.time;
                // the selection moves on to the next ready Path in the cycle
                sp.AdvanceToReady();
                Plugin.Log.LogInfo("PAIN_PATHS deploy " + (PathId)path + " cursor=" + cursorOk + " at=" + PainGravity.V(point) +
                    " target=" + (target ? target.name : "none") + " next=" + sp.Selected);
            }
            // the aim gesture
            var visual = CharVisual.Find(characterBody);
            // The gesture plays on every instance, and only when the model has the clip.
            if (visual && visual.Anim && visual.Anim["awa0l"])
            {
                gest = new Gesture { clip = "awa0l", startF = 0f, endF = 10f, playSeconds = 0.14f,
                    duration = 0.5f, fadeIn = 0.05f, fadeOut = 0.2f, fullBodyWhenStill = false };
                visual.PlayGesture(gest, 0.05f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // fired makes the spawn happen once, 0.06 s after entry or at an earlier exit, and only
            // on the server, which uses the deserialized fields.
            if (!fired && fixedAge >= 0.06f)
            {
                fired = true;
                if (NetworkServer.active) PathActors.Deploy(characterBody, (PathId)path, point, aimDir, target, true);
            }
            if (isAuthority && fixedAge >= 0.15f) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // A skill that cuts the state short before 0.06 s still gets the Path its cooldown was
            // charged for.
            if (!fired && NetworkServer.active) PathActors.Deploy(characterBody, (PathId)path, point, aimDir, target, true);
            fired = true;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }

        /// <summary>
        /// The write order must match OnDeserialize exactly.
        /// </summary>
        public override void OnSerialize(NetworkWriter w)
        {
            base.OnSerialize(w);
            w.Write(path); w.Write(point); w.Write(aimDir); w.Write(target);
        }

        public override void OnDeserialize(NetworkReader r)
        {
            base.OnDeserialize(r);
            path = r.ReadByte(); point = r.ReadVector3(); aimDir = r.ReadVector3(); target = r.ReadGameObject();
        }
    }
}
