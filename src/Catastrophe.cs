using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
    // =========================================================================
    // PAIN_CATA — the Catastrophe
    //
    //   Fire during flight, inside the configured altitude band (up to 900 m),
    //   aiming downward at least cataPitch degrees at a valid target point.
    //   Using it sets the cooldown and suppresses the paths; the server
    //   seeds an expanding front (CataFront) at the aimed point.
    // =========================================================================
    public static class Catastrophe
    {
        public static bool Available(CharacterBody b)
        {
            // The cooldown test comes first, so the raycasts in Conditions run only once the
            // ability is ready.
            return b && Time.time >= SixPaths.For(b).cataReadyAt && Conditions(b);
        }

        public static float CooldownLeft(CharacterBody b)
        {
            if (!b) return 0;
            return Mathf.Max(0, SixPaths.For(b).cataReadyAt - Time.time);
        }

        // flight + altitude + pitch + target test
        public static bool Conditions(CharacterBody b)
        {
            if (!b || !PainFlight.Flying(b)) return false;
            float alt = PainFlight.AltitudeAboveTerrain(b.footPosition, 600f);
            if (alt < Tuning.CataAltitude.Value || alt > 900f) return false;
            var bank = b.inputBank;
            if (!bank) return false;
            var ray = new Ray(bank.aimOrigin, bank.aimDirection);
            // Elevation below the horizon in degrees, positive when aiming down: a direction.y of
            // −0.5 gives 30°. The clamp keeps Asin defined if y drifts just past ±1.
            float el = -Mathf.Asin(Mathf.Clamp(ray.direction.y, -1f, 1f)) * Mathf.Rad2Deg;
            if (el < Tuning.CataPitch.Value) return false;
            return Target(b, ray, out _);
        }

        /// <summary>Aimed point: the first world hit within 900 m; a steep
        /// surface falls back to the ground found below it.</summary>
        public static bool Target(CharacterBody b, Ray ray, out Vector3 point)
        {
            point = Vector3.zero;
            if (!Physics.Raycast(ray, out var hit, 900f, LayerIndex.world.mask,
                                 QueryTriggerInteraction.Ignore)) return false;
            // A normal with y below 0.35 is steeper than about 69.5° from horizontal. Such a hit
            // is replaced by the ground found from 2 m above it, and the target fails if none is
            // found.
            if (hit.normal.y < 0.35f)
            {
                if (!Combat.TryGround(hit.point + Vector3.up * 2f, 60f, out var ground))
                    return false;
                point = ground;
                return true;
            }
            point = hit.point;
            return true;
        }

        public static void Used(CharacterBody b)
        {
            var st = SixPaths.For(b);
            st.cataReadyAt = Time.time + Tuning.CataCooldown.Value;
            st.Suppress(Tuning.CataSuppress.Value);
            Plugin.Log.LogInfo($"PAIN_CATA used: paths suppressed {Tuning.CataSuppress.Value} s, cooldown {Tuning.CataCooldown.Value} s");
        }

        /// <summary>Server: seed the expanding front at the epicentre.</summary>
        public static int Blast(CharacterBody b, Vector3 at, bool crit)
        {
            // Clients get nothing here, and every path returns 0.
            if (!NetworkServer.active || !b) return 0;
            // suppression of the remaining paths + instant withdraw
            float R = Tuning.CataRadius.Value;
            PressureFront.EmitRadial(at, R, b.corePosition);
            SixPaths.For(b).Suppress(Tuning.CataSuppress.Value);
            PathActors.WithdrawAll(b);

            var go = new GameObject("PainCataFront");
            var f = go.AddComponent<CataFront>();
            f.owner = b; f.at = at; f.R = R; f.crit = crit;
            // The front's start is taken on fixedTime, while the cooldown runs on Time.time.
            f.t0 = Time.fixedTime;
            return 0;
        }

        // radius at normalised time w ∈ [0,1]: fraction of R
        public static float Front01(float age, float T)
        {
            // T is floored at 0.1 s so a zero or negative expand time cannot divide by zero. Ages
            // past T clamp to the full radius.
            float u = Mathf.Clamp01(age / Mathf.Max(0.1f, T));
            // With ExpandPow 1.7, halfway (u = 0.5) the front is at 1 − 0.5^1.7 ≈ 0.69 of R. The
            // slope falls to zero at u = 1, so the front slows to a stop.
            return 1f - Mathf.Pow(1f - u, ExpandPow);
        }

        // v ∝ (T−t)^0.7  →  R(w) = R·(1-(1-w)^1.7)
        public static float ExpandPow = 1.7f;
    }
}
