/*
 * Per-body cooldown bookkeeping for five Paths, kept in a MonoBehaviour on the body. It stores the
 * selected Path, a ready time for each Path and a suppression deadline, all compared against
 * Time.time. For fetches or adds this component. PathCycle and PathKeys move the selection, while
 * PathDeploy charges a cooldown and then advances the selection.
 */
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace PainMod
{
    // Six Paths of Pain, per-Path cooldown state. Each Path keeps its own readiness timestamp,
    // so other Paths stay usable while one recharges.
    public sealed class SixPaths : MonoBehaviour
    {
        public PathId Selected;
        public readonly float[] readyAt = new float[5];
        public float suppressedUntil = -1f;
        public float cataReadyAt = -1f;
        public float lastDeployAt = -9f;

        public static SixPaths For(CharacterBody b)
        {
            var sp = b.GetComponent<SixPaths>();
            if (!sp) sp = b.gameObject.AddComponent<SixPaths>();
            // body is set on every lookup because Cooldown needs it and no other shown code
            // assigns it.
            sp.body = b;
            return sp;
        }

        CharacterBody body;

        // base cooldown per path
        public static float BaseCooldown(PathId p)
        {
            switch (p)
            {
                case PathId.Human: return Tuning.HumanCooldown.Value;
                case PathId.Preta: return Tuning.PretaCooldown.Value;
                case PathId.Animal: return Tuning.AnimalCooldown.Value;
                case PathId.Asura: return Tuning.AsuraCooldown.Value;
                default: return Tuning.NarakaCooldown.Value;
            }
        }

        public float Cooldown(PathId p)
        {
            GenericSkill special = body && body.skillLocator ? body.skillLocator.special : null;
            float c = BaseCooldown(p);
            // The special slot's modifiers apply here: a base of 10 with scale 0.5 and flat
            // reduction 2 gives 3 s. The 0.5 s floor keeps the result from reaching zero or going
            // negative.
            if (special) c = c * special.cooldownScale - special.flatCooldownReduction;
            return Mathf.Max(0.5f, c);
        }

        public bool Suppressed => Time.time < suppressedUntil;

        public bool Ready(PathId p)
        {
            // Suppression blocks every Path at once; readyAt starts at zero, so all Paths are
            // ready from the start.
            return !Suppressed && Time.time >= readyAt[(int)p];
        }

        public float Remaining(PathId p)
        {
            return Mathf.Max(0f, readyAt[(int)p] - Time.time);
        }

        public void Next()
        {
            // Wraps from Naraka (4) back to Asura (0).
            Selected = (PathId)(((int)Selected + 1) % 5);
        }

        // after a deployment the selection advances to the next ready Path; if the full cycle is
        // still cooling, nothing moves at all
        public void AdvanceToReady()
        {
            for (int n = 1; n <= 5; n++)
            {
                PathId c = (PathId)(((int)Selected + n) % 5);
                // With Selected at 1 and only Path 3 ready, n=2 lands on 3; with no Path ready,
                // n=5 lands back on the current Path.
                if (Ready(c) || n == 5) { Selected = c; return; }
            }
        }

        public void Suppress(float seconds)
        {
            suppressedUntil = Time.time + seconds;
        }

        public void ResetAll()
        {
            for (int i = 0; i < 5; i++) readyAt[i] = 0f;
            // lastDeployAt is left unchanged.
            suppressedUntil = -1;
            cataReadyAt = -1;
        }
    }
}
