using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PainMod
{
    /// <summary>
    /// The reader of PainBuffs.Launched: the model of a body holding the buff tumbles about its
    /// centre while the buff lasts, and stands upright again when PainGravity takes it away.
    /// Runs after the default order so the model's own updates do not undo the spin.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class Tumble : MonoBehaviour
    {
        static Tumble inst;
        // 720 degrees per second: two turns a second.
        public static float Rate = 720f;

        // One tumbling model: the pose it had when the tumble began, and its spin.
        sealed class Spin
        {
            public Transform model;
            public Vector3 restPos, axis;
            public Quaternion restRot;
            public float angle, centre;
        }

        readonly Dictionary<CharacterBody, Spin> spins = new Dictionary<CharacterBody, Spin>();
        readonly List<CharacterBody> ended = new List<CharacterBody>();

        public static void Install()
        {
            // A Unity null check, so a destroyed instance lets Install create a new one.
            if (inst) return;
            GameObject go = new GameObject("PainTumble");
            Object.DontDestroyOnLoad(go);
            inst = go.AddComponent<Tumble>();
        }

        void LateUpdate()
        {
            if (!PainBuffs.Launched) return;
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                if (!b || spins.ContainsKey(b) || !b.HasBuff(PainBuffs.Launched)) continue;
                Transform model = b.modelLocator ? b.modelLocator.modelTransform : null;
                if (!model) continue;
                // Head over heels along the flight; a launch with no flat speed spins about the
                // model's own right.
                Vector3 v = b.characterMotor ? b.characterMotor.velocity : Vector3.zero;
                Vector3 axis = Vector3.Cross(Vector3.up, new Vector3(v.x, 0f, v.z));
                spins[b] = new Spin
                {
                    model = model, restPos = model.localPosition, restRot = model.localRotation,
                    axis = axis.sqrMagnitude > 0.01f ? model.InverseTransformDirection(axis.normalized) : Vector3.right,
                    centre = b.corePosition.y - model.position.y
                };
            }
            foreach (KeyValuePair<CharacterBody, Spin> kv in spins)
            {
                Spin s = kv.Value;
                if (!s.model) { ended.Add(kv.Key); continue; }
                if (!kv.Key || !kv.Key.HasBuff(PainBuffs.Launched))
                {
                    // Upright again in the pose taken when the tumble began.
                    s.model.localPosition = s.restPos;
                    s.model.localRotation = s.restRot;
                    ended.Add(kv.Key);
                    continue;
                }
                s.angle += Rate * Time.deltaTime;
                Quaternion spin = Quaternion.AngleAxis(s.angle, s.axis);
                s.model.localRotation = s.restRot * spin;
                // The origin moves so that the point centre above it stays where it was.
                s.model.localPosition = s.restPos + s.restRot * (Vector3.up * s.centre - spin * (Vector3.up * s.centre));
            }
            foreach (CharacterBody b in ended) spins.Remove(b);
            ended.Clear();
        }
    }
}
