/*
 * Server-side hit helpers for finding and damaging enemies. Query methods (Around, Box, Capsule,
 * Cone, Front, AimHit) collect hurtboxes that pass Target, and Deal or DealRaw turn a damage
 * coefficient into a DamageInfo and fire on-hit events only when the hit is not rejected. Blast
 * damages the Around results at once, while BlastSpread hands them to a SpreadDealer object that
 * deals at most PerStep hits per physics step. Box, Capsule and Around share the static collider
 * buffer, so each reads its results before the next query refills it. The static Source label is
 * read by the damage trace and overwritten by each SpreadDealer before every hit.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace PainMod;

public static class Combat {
	/// <summary>
	/// Label written into trace lines; callers set it before dealing damage, and SpreadDealer sets
	/// it per hit so staged hits report their own label.
	/// </summary>
	public static string Source = "";
	/// <summary>
	/// Optional sink for trace lines; while null, Deal and DealRaw skip building the message.
	/// </summary>
	public static Action<string> Trace;

	/// <summary>
	/// Rejects missing or dead targets, the attacker's own health component, and any hurtbox whose
	/// body team or own hurtbox team matches the attacker's team; the friendly-fire manager decides
	/// every remaining case.
	/// </summary>
	public static bool Target(HurtBox hurt, CharacterBody attacker) {
		if (!hurt || !hurt.healthComponent || !hurt.healthComponent.alive || !attacker || !attacker.teamComponent || hurt.healthComponent == attacker.healthComponent)
			return false;
		CharacterBody victim = hurt.healthComponent.body;
		int victimTeam = victim && victim.teamComponent ? (int)victim.teamComponent.teamIndex : (int)hurt.teamIndex;
		if (victimTeam == (int)attacker.teamComponent.teamIndex || hurt.teamIndex == attacker.teamComponent.teamIndex)
			return false;
		return FriendlyFireManager.ShouldDirectHitProceed(hurt.healthComponent, attacker.teamComponent.teamIndex);
	}

	/// <summary>
	/// Body-level version of Target for callers without a hurtbox. A victim with no team component
	/// gets -1, which matches no team, so it falls through to the friendly-fire check.
	/// </summary>
	public static bool TargetBody(CharacterBody victim, CharacterBody attacker) {
		if (!victim || !attacker || victim == attacker || !victim.healthComponent || !victim.healthComponent.alive || !attacker.teamComponent)
			return false;
		int victimTeam = victim.teamComponent ? (int)victim.teamComponent.teamIndex : -1;
		if (victimTeam == (int)attacker.teamComponent.teamIndex)
			return false;
		return FriendlyFireManager.ShouldDirectHitProceed(victim.healthComponent, attacker.teamComponent.teamIndex);
	}

	/// <summary>
	/// Only the world layer blocks, and triggers are ignored, so characters and hurtboxes never
	/// block sight.
	/// </summary>
	public static bool Visible(Vector3 a, Vector3 b) {
		return !Physics.Linecast(a, b, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
	}

	// closest surface point of a hurtbox, falling back to its origin position
	public static Vector3 Point(HurtBox h, Vector3 from) {
		Collider c = h ? h.collider : null;
		// Without a collider the hurtbox origin is used; with no hurtbox at all, "from" comes
		// back, giving a distance of zero.
		if (!c) return h ? h.transform.position : from;
		return c.ClosestPoint(from);
	}

	/// <summary>
	/// Shared by Box, Capsule and Around; overlaps beyond 512 colliders are dropped by the NonAlloc
	/// queries.
	/// </summary>
	private static readonly Collider[] buffer = new Collider[512];

	/// <summary>
	/// Server only. Damage is attacker.damage times coefficient, e.g. 12 × 2.5 = 30 before crit and
	/// armor; the inflictor defaults to the attacker's object.
	/// </summary>
	public static bool Deal(CharacterBody attacker, HurtBox hurt, Vector3 position, float coefficient, float proc,
		bool crit, Vector3 force, DamageType type = DamageType.Generic, GameObject inflictor = null,
		DamageColorIndex color = DamageColorIndex.Default, DamageSource damageSource = DamageSource.NoneSpecified) {
		if (!NetworkServer.active || !Target(hurt, attacker)) return false;
		DamageInfo info = new DamageInfo {
			attacker = attacker.gameObject,
			inflictor = inflictor ? inflictor : attacker.gameObject,
			damage = attacker.damage * coefficient,
			crit = crit,
			position = position,
			force = force,
			procCoefficient = proc,
			damageType = new DamageTypeCombo((DamageTypeCombo)type, DamageTypeExtended.Generic, damageSource),
			damageColorIndex = color
		};

		HealthComponent vic = hurt.healthComponent;
		// Combined health is sampled before the hit so the trace reports the real loss, shields
		// included.
		float before = vic.combinedHealth;
		vic.TakeDamage(info);
		// On-hit events fire only for accepted hits, so on-hit effects never run for a blocked
		// hit.
		if (!info.rejected) {
			GlobalEventManager.instance?.OnHitEnemy(info, vic.gameObject);
			GlobalEventManager.instance?.OnHitAll(info, vic.gameObject);
		}
		if (Trace != null)
			Trace($"DAMAGE source={Source} slot={damageSource} victim={(vic.body ? vic.body.name : vic.name)} team={(vic.body && vic.body.teamComponent ? vic.body.teamComponent.teamIndex.ToString() : "?")} coef={coefficient:0.00} proc={proc:0.00} loss={before - vic.combinedHealth:0.0} rejected={info.rejected}");
		// True means the hit was not rejected, not that health actually dropped.
		return !info.rejected;
	}

	// damage straight to a health component, without a hurtbox
	public static bool DealRaw(CharacterBody attacker, HealthComponent hc, Vector3 position, float coefficient, float proc,
		bool crit, Vector3 force, DamageSource damageSource, DamageType type = DamageType.Generic) {
		// Without a hurtbox these checks are done here; a health component with no body skips the
		// team and friendly-fire checks entirely.
		if (!NetworkServer.active || !attacker || !hc || !hc.alive || hc == attacker.healthComponent) return false;
		if (hc.body && !TargetBody(hc.body, attacker)) return false;
		DamageInfo info = new DamageInfo {
			attacker = attacker.gameObject,
			inflictor = attacker.gameObject,
			damage = attacker.damage * coefficient,
			crit = crit,
			position = position,
			force = force,
			procCoefficient = proc,
			damageType = new DamageTypeCombo((DamageTypeCombo)type, DamageTypeExtended.Generic, damageSource),
			damageColorIndex = DamageColorIndex.Default
		};
		float before = hc.combinedHealth;
		hc.TakeDamage(info);
		if (!info.rejected) {
			GlobalEventManager.instance?.OnHitEnemy(info, hc.gameObject);
			GlobalEventManager.instance?.OnHitAll(info, hc.gameObject);
		}
		if (Trace != null)
			Trace($"DAMAGE source={Source} slot={damageSource} victim={(hc.body ? hc.body.name : hc.name)} coef={coefficient:0.00} loss={before - hc.combinedHealth:0.0} rejected={info.rejected}");
		return !info.rejected;
	}

	/// <summary>
	/// Hit budget per FixedUpdate for each SpreadDealer; being static, one value governs every
	/// dealer.
	/// </summary>
	public static int PerStep = 6;

	/// <summary>
	/// Deals the queued targets front to back, nearest first as Around sorted them, using one crit
	/// roll and one set of parameters for the whole blast.
	/// </summary>
	public sealed class SpreadDealer : MonoBehaviour {
		public CharacterBody attacker;
		public Vector3 center;
		public float coef, proc, force, upward;
		public DamageType type;
		public bool crit;
		public string source;
		public DamageSource damageSource;
		public readonly List<HurtBox> targets = new List<HurtBox>();

		private void FixedUpdate() {
			int done = 0;
			while (targets.Count > 0 && done < PerStep) {
				HurtBox hb = targets[0];
				targets.RemoveAt(0);
				// Dead or vanished targets are dropped without using up the step's budget.
				if (!hb || !hb.healthComponent || !hb.healthComponent.alive || !attacker) continue;
				done++;
				Vector3 p = Point(hb, center);
				// Push direction is horizontal away from the center; a target within 0.1 m
				// horizontally (square 0.01) is pushed straight up. With upward 0.35 and o =
				// (1,0,0), the force direction is (1,0.35,0) normalized ≈ (0.94,0.33,0).
				Vector3 o = p - center; o.y = 0f;
				o = o.sqrMagnitude < 0.01f ? Vector3.up : o.normalized;
				Source = source;
				Deal(attacker, hb, p, coef, proc, crit, (o + Vector3.up * upward).normalized * force, type, null,
					DamageColorIndex.Default, damageSource);
			}
			// The object removes itself once the queue is empty or the attacker is gone, dropping
			// any hits still queued.
			if (targets.Count == 0 || !attacker) Destroy(gameObject);
		}
	}

	// stage the hits a few per physics step
	public static int BlastSpread(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force,
		DamageType type = DamageType.Generic, float upward = 0.35f, string source = null,
		DamageSource damageSource = DamageSource.NoneSpecified) {
		// Returns how many targets were queued, not how many hits landed; a null source falls back
		// to the current Source.
		if (!NetworkServer.active || !attacker) return 0;
		List<HurtBox> targets = Around(attacker, center, radius);
		if (targets.Count == 0) return 0;
		SpreadDealer d = new GameObject("PainBlastSpread").AddComponent<SpreadDealer>();
		d.attacker = attacker;
		d.center = center;
		d.coef = coefficient;
		d.proc = proc;
		d.force = force;
		d.type = type;
		d.upward = upward;
		d.crit = attacker.RollCrit();
		d.source = source ?? Source;
		d.damageSource = damageSource;
		d.targets.AddRange(targets);
		return targets.Count;
	}

	/// <summary>
	/// Raycast hits beyond 32 are dropped.
	/// </summary>
	private static readonly RaycastHit[] rayHits = new RaycastHit[32];

	// nearest hittable surface along a ray; any solid (not a shield/panel trigger) counts
	public static bool AimHit(Ray ray, CharacterBody owner, float range, out RaycastHit best, bool entities = true) {
		best = default;
		float bestDist = float.MaxValue;
		int mask = LayerIndex.world.mask | (entities ? LayerIndex.entityPrecise.mask : 0);
		int count = Physics.RaycastNonAlloc(ray, rayHits, range, mask, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < count; i++) {
			RaycastHit h = rayHits[i];
			if (h.distance >= bestDist || !h.collider) continue;
			HurtBox hurt = h.collider.GetComponent<HurtBox>();
			if (hurt) { if (!Target(hurt, owner)) continue; }
			else if (owner && h.collider.transform.IsChildOf(owner.gameObject.transform)) continue;
			best = h;
			bestDist = h.distance;
		}
		return bestDist < float.MaxValue;
	}

	/// <summary>
	/// Clears into, then keeps one hurtbox per health component: the first found, replaced by a
	/// bullseye hurtbox when one appears. Returns the number of distinct targets.
	/// </summary>
	public static int Box(CharacterBody attacker, Vector3 center, Vector3 half, Quaternion rot, Dictionary<HealthComponent, HurtBox> into) {
		into.Clear();
		int n = Physics.OverlapBoxNonAlloc(center, half, buffer, rot, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
		for (int i = 0; i < n; i++) {
			// GetComponent may return null for non-hurtbox colliders; Target rejects null.
			HurtBox hb = buffer[i].GetComponent<HurtBox>();
			if (!Target(hb, attacker)) continue;
			if (!into.ContainsKey(hb.healthComponent) || hb.isBullseye) into[hb.healthComponent] = hb;
		}
		return into.Count;
	}

	/// <summary>
	/// Appends to into without clearing, skipping excluded health components and any already
	/// present, so repeated sweeps build one list; returns only the count newly added.
	/// </summary>
	public static int Capsule(CharacterBody attacker, Vector3 a, Vector3 b, float radius, List<HurtBox> into, HashSet<HealthComponent> exclude) {
		int n = Physics.OverlapCapsuleNonAlloc(a, b, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
		int added = 0;
		for (int i = 0; i < n; i++) {
			HurtBox hb = buffer[i].GetComponent<HurtBox>();
			if (!Target(hb, attacker) || exclude.Contains(hb.healthComponent)) continue;
			bool dup = false;
			foreach (HurtBox k in into)
				if (k.healthComponent == hb.healthComponent) { dup = true; break; }
			if (dup) continue;
			into.Add(hb);
			added++;
		}
		return added;
	}

	/// <summary>
	/// One hurtbox per health component, keeping the one whose surface is nearest origin, sorted
	/// nearest first. The line-of-sight test is skipped within 0.5 m (square 0.25), so targets
	/// touching the origin are never blocked.
	/// </summary>
	public static List<HurtBox> Around(CharacterBody attacker, Vector3 origin, float radius, bool sight = true) {
		Dictionary<HealthComponent, HurtBox> best = new Dictionary<HealthComponent, HurtBox>();
		int n = Physics.OverlapSphereNonAlloc(origin, radius, buffer, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide);
		for (int i = 0; i < n; i++) {
			HurtBox hb = buffer[i].GetComponent<HurtBox>();
			if (!Target(hb, attacker)) continue;
			Vector3 p = buffer[i].ClosestPoint(origin);
			if (sight && (p - origin).sqrMagnitude > 0.25f && !Visible(origin, p)) continue; // not through walls
			if (best.TryGetValue(hb.healthComponent, out HurtBox cur) && (Point(hb, origin) - origin).sqrMagnitude >= (Point(cur, origin) - origin).sqrMagnitude) continue;
			best[hb.healthComponent] = hb;
		}
		List<HurtBox> list = new List<HurtBox>(best.Values);
		list.Sort((x, y) => {
			// nearest surface, not the origin position
			return (Point(x, origin) - origin).sqrMagnitude.CompareTo((Point(y, origin) - origin).sqrMagnitude);
		});
		return list;
	}

	/// <summary>
	/// Immediate version of BlastSpread returning the number of accepted hits. The once set lets a
	/// caller's repeated blasts hit each health component only once, because HashSet.Add returns
	/// false for a repeat.
	/// </summary>
	public static int Blast(CharacterBody attacker, Vector3 center, float radius, float coefficient, float proc, float force,
		DamageType type = DamageType.Generic, HashSet<HealthComponent> once = null, GameObject inflictor = null,
		float upward = 0.35f, DamageSource damageSource = DamageSource.NoneSpecified, bool sight = true) {
		if (!NetworkServer.active || !attacker) return 0;
		bool crit = attacker.RollCrit();
		int hits = 0;
		foreach (HurtBox hb in Around(attacker, center, radius, sight)) {
			if (once != null && !once.Add(hb.healthComponent)) continue;
			Vector3 p = Point(hb, center);
			Vector3 o = p - center; o.y = 0f;
			o = o.sqrMagnitude < 0.01f ? Vector3.up : o.normalized;
			if (Deal(attacker, hb, p, coefficient, proc, crit, (o + Vector3.up * upward).normalized * force, type, inflictor, DamageColorIndex.Default, damageSource)) hits++;
		}
		return hits;
	}

	/// <summary>
	/// Horizontal sector with a height band relative to origin, no line-of-sight test. The query
	/// sphere sits at mid-band with a radius reaching the band corners: range 5, minUp -1, maxUp 3
	/// gives a center 1 m up and radius √(25 + 16 × 0.25) ≈ 5.39.
	/// </summary>
	public static List<HurtBox> Front(CharacterBody attacker, Vector3 origin, Vector3 fwd, float range, float halfAngle, float minUp, float maxUp) {
		List<HurtBox> list = new List<HurtBox>();
		fwd.y = 0f; fwd = fwd.normalized;
		float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
		foreach (HurtBox hb in Around(attacker, origin + Vector3.up * (minUp + maxUp) * 0.5f, Mathf.Sqrt(range * range + (maxUp - minUp) * (maxUp - minUp) * 0.25f), false)) {
			Vector3 p = Point(hb, origin);
			Vector3 d = p - origin;
			float up = d.y; d.y = 0f;
			float dist = d.magnitude;
			if (up < minUp || up > maxUp || dist > range) continue;
			// Targets within 2 m horizontally count regardless of angle.
			if (dist >= 2f && Vector3.Dot(d / Mathf.Max(0.01f, dist), fwd) < cos) continue;
			list.Add(hb);
		}
		return list;
	}

	/// <summary>
	/// Casting from 3 m above finds the surface even when p is slightly below it; with no hit, p
	/// comes back unchanged.
	/// </summary>
	public static Vector3 Ground(Vector3 p, float down = 60f) {
		if (Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit h, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
			return h.point;
		return p;
	}

	/// <summary>
	/// Same downward probe from 1.5 m above, reporting whether ground was found; g is p on a miss.
	/// </summary>
	public static bool TryGround(Vector3 p, float down, out Vector3 g) {
		if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out RaycastHit h, down, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) {
			g = h.point; return true;
		}
		g = p; return false;
	}

	/// <summary>
	/// Full 3D cone clipped to a sphere of radius range; targets within 2.5 m count at any angle.
	/// Sight is off by default.
	/// </summary>
	public static List<HurtBox> Cone(CharacterBody attacker, Vector3 origin, Vector3 dir, float range, float halfAngle, bool sight = false) {
		List<HurtBox> list = new List<HurtBox>();
		dir = dir.normalized;
		float cos = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
		foreach (HurtBox hb in Around(attacker, origin, range, sight)) {
			Vector3 p = Point(hb, origin);
			Vector3 d = p - origin;
			float dist = d.magnitude;
			if (dist >= 2.5f && Vector3.Dot(d / Mathf.Max(0.01f, dist), dir) < cos) continue;
			list.Add(hb);
		}
		return list;
	}

	// True for anything too big to uproot or move.
	public static bool IsHeavy(CharacterBody b) {
		if (!b) return false;
		if (b.isChampion || b.isBoss) return true;
		// 700 is the mass threshold on either the character motor or the rigidbody.
		return (b.characterMotor && b.characterMotor.mass >= 700f) || (b.rigidbody && b.rigidbody.mass >= 700f);
	}
	public static float Mass(CharacterBody b) {
		// Motor mass wins, then rigidbody mass, else 100.
		return !b.characterMotor ? (!b.rigidbody ? 100f : b.rigidbody.mass) : b.characterMotor.mass;
	}
}
