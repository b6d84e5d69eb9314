/*
 * Provides a flat aiming helper and a timed movement slow for character bodies. ComboSlow.Set adds
 * or updates a per-body component holding an expiry time and speed fraction, and marks stats dirty
 * only when either changes. Hook runs during stat recalculation and adds a move-speed reduction
 * while the timer runs; FixedUpdate zeroes the timer on expiry and marks stats dirty again so
 * speed returns.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Navigation;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.Stats;
using UnityEngine;

namespace PainMod
{
    // Shared aiming: fire along flat view direction.
    internal static class Aim
    {
        public static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // Near-vertical or zero input (length at most 0.01) falls back to world forward.
            return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward;
        }
    }

    // "Slowed after using a spell" effect with its own timer. fraction is
    // the speed fraction applied while active.
    public sealed class ComboSlow : MonoBehaviour
    {
        public float until;
        public float fraction = 1f;

        public static void Set(CharacterBody b, float secondsFromNow, float fraction = -1f)
        {
            if (!b) return;
            var c = b.GetComponent<ComboSlow>()
                ?? b.gameObject.AddComponent<ComboSlow>();
            // A non-positive duration stores 0, which Active and Hook treat as off.
            float u = secondsFromNow > 0f ? Time.fixedTime + secondsFromNow : 0f;
            float f = fraction > 0f ? fraction : Tuning.M1MoveFraction.Value;
            // Unchanged values skip a redundant stat recalculation.
            if (Mathf.Abs(u - c.until) < 0.0001f && Mathf.Abs(f - c.fraction) < 0.0001f)
                return;
            c.until = u;
            c.fraction = f;
            b.MarkAllStatsDirty();   // one update for this cast's slow
        }

        public static bool Active(CharacterBody b)
        {
            var c = b ? b.GetComponent<ComboSlow>() : null;
            return c && c.until > 0f && Time.fixedTime < c.until;
        }

        private void FixedUpdate()
        {
            if (until > 0f && Time.fixedTime >= until)
            {
                until = 0f;
                var b = GetComponent<CharacterBody>();
                if (b) b.MarkAllStatsDirty();   // restore speed when it expires
            }
        }

        public static void Hook(CharacterBody b, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!b) return;
            var c = b.GetComponent<ComboSlow>();
            if (!c || c.until <= 0f || Time.fixedTime >= c.until) return;
            // The clamp caps the added reduction at 19; fraction 0.5 adds 1, halving speed.
            float f = Mathf.Clamp(c.fraction, 0.05f, 1f);
            args.moveSpeedReductionMultAdd += 1f / f - 1f;
        }
    }
}
