/*
 * Short-lived strike effects built on FxBase: each Begin sets life, builds its particle systems or
 * quad through the Fx helpers and emits its one-shot bursts. SparkFx, FlashFx and ShockwaveFx then
 * reshape one quad in every LateUpdate from Age. Per-instance colour and alpha go through a
 * MaterialPropertyBlock, so these classes never edit the shared Glow or ring materials. data.scale
 * sizes everything, and data.origin places the shockwave ring and its dust, while SparkFx and
 * FlashFx stay on the object's own transform.
 */
using RoR2;
using RoR2.Orbs;
using UnityEngine;

namespace PainMod
{
    // ---------- spark burst at strike point with camera-facing flash ----------
    public sealed class SparkFx : FxBase
    {
        /// <summary>
        /// Child quad animated in LateUpdate, which does nothing once the quad is gone.
        /// </summary>
        GameObject flash;
        Renderer fr;
        MaterialPropertyBlock mpb;

        protected override void Begin()
        {
            life = 0.40f;
            var p = Fx.Particles(transform, Fx.Glow, new Color(1f, 0.82f, 0.45f), 0.22f * data.scale, 0.28f, 14f * data.scale, 60);
            var main = p.main; main.gravityModifier = 0.6f;
            var lim = p.limitVelocityOverLifetime; lim.enabled = true; lim.dampen = 0.25f; lim.limit = 3f * data.scale;
            var pr = p.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch; pr.velocityScale = 0.03f; pr.lengthScale = 1.2f;
            p.Emit(14);
            flash = Fx.Quad(transform, Fx.Glow, "Flash");
            fr = flash.GetComponent<Renderer>();
            // The property block tints only this renderer; Fx.Glow is shared by every effect that
            // uses it.
            mpb = new MaterialPropertyBlock(); mpb.SetColor("_TintColor", new Color(1f, 0.9f, 0.6f, 1f)); fr.SetPropertyBlock(mpb);
        }
        void LateUpdate()
        {
            if (!flash) return;
            var cam = Fx.Cam();
            if (cam) flash.transform.rotation = cam.transform.rotation; // camera-facing
            // t falls from 1 to 0 over the first 0.16 of Age. At Age 0.08, t is 0.5, so the scale
            // is 0.8 × scale × (0.55 + 0.45 × 0.707) ≈ 0.69 × scale and the alpha is 0.25.
            float t = Mathf.Clamp01(1f - Age / 0.16f);
            flash.transform.localScale = Vector3.one * (0.8f * data.scale) * (0.55f + 0.45f * Mathf.Sqrt(t));
            mpb.SetColor("_TintColor", new Color(1f, 0.9f, 0.6f, t * t));
            // The flash is hidden once t reaches 0, well before life (0.40) runs out, so only the
            // sparks remain.
            fr.SetPropertyBlock(mpb); flash.SetActive(t > 0f);
        }
    }

    // ---------- coloured camera-facing flash ----------
    public sealed class FlashFx : FxBase
    {
        GameObject q; Renderer qr; MaterialPropertyBlock mpb; Color c;
        protected override void Begin()
        {
            life = 0.30f;
            c = data.color;
            // A colour left with zero alpha, such as a default Color, falls back to white.
            if (c.a <= 0f) c = Color.white;
            q = Fx.Quad(transform, Fx.Glow, "Flash");
            qr = q.GetComponent<Renderer>(); mpb = new MaterialPropertyBlock();
        }
        void LateUpdate()
        {
            if (!q) return;
            var cam = Fx.Cam(); if (cam) q.transform.rotation = cam.transform.rotation;
            // Over 0.25 of Age the quad grows from 1.0 to 1.4 × scale while its alpha drops from 1
            // to 0. The RGB comes from c, and only the alpha is animated.
            float t = Mathf.Clamp01(1f - Age / 0.25f);
            q.transform.localScale = Vector3.one * data.scale * (1.4f - 0.4f * t);
            mpb.SetColor("_TintColor", new Color(c.r, c.g, c.b, t));
            qr.SetPropertyBlock(mpb);
        }
    }

    // ---------- expanding ground shockwave with dust ----------
    public sealed class ShockwaveFx : FxBase
    {
        /// <summary>
        /// Built on the first shockwave and reused by all later ones.
        /// </summary>
        static Material sharedRingMat;
        GameObject ringObj; Renderer ringR; MaterialPropertyBlock mpb;

        protected override void Begin()
        {
            life = 1.10f;
            float br = data.scale;

            if (!sharedRingMat) sharedRingMat = Fx.Additive(Fx.Ring);
            ringObj = Fx.Quad(transform, sharedRingMat, "Shockwave");
            ringR = ringObj.GetComponent<Renderer>(); mpb = new MaterialPropertyBlock();
            // A 90° turn about X lays the quad flat, and the 0.15 lift keeps it just above the
            // ground.
            ringObj.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            ringObj.transform.position = data.origin + Vector3.up * 0.15f;

            var dust = Fx.Particles(transform, Fx.SmokeMat, new Color(0.72f, 0.64f, 0.54f, 0.6f), 2.6f, 0.95f, 6f, 30);
            var sh = dust.shape; sh.shapeType = ParticleSystemShapeType.Circle; sh.radius = br * 0.45f; sh.rotation = new Vector3(-90f, 0f, 0f);
            dust.transform.rotation = Quaternion.identity; dust.transform.position = data.origin + Vector3.up * 0.6f;
            var main = dust.main; main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f); main.gravityModifier = -0.05f;
            var sol = dust.sizeOverLifetime;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.5f, 1f, 1.5f));
            // Dust count is br × 2.2 held to 10..24: br 5 gives 11, and br 20 gives 24.
            dust.Emit(Mathf.RoundToInt(Mathf.Clamp(br * 2.2f, 10, 24)));

            // Debris count is br × 1.4 held to 6..14: br 5 gives 7.
            Fx.Debris(data.origin, br * 0.35f, Mathf.RoundToInt(Mathf.Clamp(br * 1.4f, 6, 14)), 7f, 1f, 1f, null);

            Fx.Particles(transform, Fx.Glow, new Color(1f, 0.85f, 0.55f), br * 1.1f, 0.18f, 0f, 2).Emit(1);

            ShakeEmitter.CreateSimpleShakeEmitter(data.origin, new Wave { amplitude = 1.1f, frequency = 26f }, 0.32f, 45f, true);
        }
        void LateUpdate()
        {
            if (!ringObj) return;
            // Over 0.55 of Age the ring grows from 0.5 to 1.5 × scale and fades from alpha 0.75 to
            // 0. At Age 0.1375, t is 0.25 and sqrt(t) is 0.5, so the scale is 1.0 × scale and the
            // alpha is 0.5625.
            float t = Mathf.Clamp01(Age / 0.55f);
            ringObj.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.5f, Mathf.Sqrt(t)) * data.scale;
            mpb.SetColor("_TintColor", new Color(1f, 0.88f, 0.62f, (1f - t) * 0.75f));
            ringR.SetPropertyBlock(mpb);
        }
    }

    // ---------- ground smoke burst ----------
    public sealed class SmokeFx : FxBase
    {
        protected override void Begin()
        {
            life = 0.90f;
            // br is floored at 0.5, so tiny scales still give a visible puff.
            float br = Mathf.Max(0.5f, data.scale);
            var p = Fx.Particles(transform, Fx.SmokeMat, new Color(0.97f, 0.97f, 0.95f, 0.92f), 1.05f * br, 0.70f, 2.6f * br, 40);
            var sh = p.shape; sh.radius = 0.35f * br;
            var main = p.main; main.gravityModifier = -0.1f; main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            var sol = p.sizeOverLifetime;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.55f, 1f, 1.35f));
            // The count follows br held to 0.7..1.5: br 0.5 gives 11 particles, and br 3 gives 24.
            p.Emit(Mathf.RoundToInt(16f * Mathf.Clamp(br, 0.7f, 1.5f)));
            Fx.Particles(transform, Fx.Glow, new Color(1f, 1f, 1f, 0.45f), 1.4f * br, 0.16f, 0f, 2).Emit(1);
        }
    }
}
