/*
 * Server-side sweep of one directional pressure wave. On each fixed step it grows a reach from
 * PressureFront.Front at the time since t0, gathers hurtboxes around the origin o, and hits those
 * inside the reach and within half degrees of dir. Each health component is remembered, so it is
 * hit only once. Foes that survive are pushed along a blend of dir and their own outward
 * direction. The object removes itself 0.2 s after PressureFront.DirT, or at once when it is not
 * on the server or has no owner.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod
{
    /// M2.3's front: a sector sweeping outward from the caster, damaging and repelling each foe once.
    public sealed class SectorFront : MonoBehaviour
    {
        public CharacterBody owner;
        public Vector3 o;
        public Vector3 dir;
        /// <summary>
        /// half is a half-angle in degrees, coef is the damage coefficient, speed is the base push
        /// speed, and t0 is a Time.fixedTime stamp.
        /// </summary>
        public float range, half, coef, speed, t0;
        public bool crit, airborne;

        readonly HashSet<HealthComponent> seen = new HashSet<HealthComponent>();
        int hits;

        void FixedUpdate()
        {
            if (!NetworkServer.active || !owner) { Destroy(gameObject); return; }
            float age = Time.fixedTime - t0;
            float depth = PressureFront.Front(age, PressureFront.DirT, range) + 1.5f;
            // The search radius is capped at range + 2 even if the front's depth grows past it.
            foreach (HurtBox hb in Combat.Around(owner, o, Mathf.Min(depth, range + 2f), true))
            {
                if (!hb || !hb.healthComponent || seen.Contains(hb.healthComponent)) continue;
                Vector3 p = Combat.Point(hb, o), off = p - o;
                float d = off.magnitude;
                // Within 2.5 of the origin the angle test is skipped, so foes overlapping the
                // caster are still hit.
                if ((d > 2.5f && Vector3.Angle(Aim.Flat(off), Aim.Flat(dir)) > half) || d > depth) continue;
                seen.Add(hb.healthComponent);
                CharacterBody body = hb.healthComponent.body;
                // Damage falls from full at the origin to 65% at range; halfway out it is 82.5%.
                float falloff = Mathf.Lerp(1f, 0.65f, d / range);
                Combat.Source = "M2.3";
                if (Combat.Deal(owner, hb, p, coef * falloff, 1f, crit, Vector3.zero, DamageType.Generic, null,
                        DamageColorIndex.Default, DamageSource.Secondary)) hits++;
                if (body && hb.healthComponent.alive)
                {
                    Vector3 radial = off.sqrMagnitude > 0.01f ? off.normalized : dir;
                    Vector3 push = Vector3.Lerp(dir, radial, 0.45f);
                    push = airborne ? (push + Vector3.up * 0.25f).normalized
                                    : (Aim.Flat(push) + Vector3.up * 0.78f).normalized;
                    PainGravity.Repel(owner, body, push * speed * Mathf.Lerp(1f, 0.7f, d / range), 1.5f, 1f,
                        DamageSource.Secondary, "M2.3", true);
                }
            }
            if (age >= PressureFront.DirT + 0.2f)
            {
                Plugin.Log.LogInfo("PAIN_FRONT sector done hits=" + hits + " range=" + range.ToString("0"));
                Destroy(gameObject);
            }
        }
    }
}
