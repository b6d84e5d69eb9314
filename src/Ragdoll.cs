/*
 * Builds a physics ragdoll from a character visual. Every listed bone is checked before anything
 * changes; then the presentation is detached and animation stopped, and each bone gets a
 * rigidbody, capsule collider and, except the root, a joint to its parent. Ragdoll colliders
 * ignore every current character body. At most four corpses are kept, each destroyed after 14
 * seconds.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace PainMod;

public static class Ragdoll {
	// cap the pile of corpses so the fight stays readable
	private static readonly Queue<GameObject> corpses = new Queue<GameObject>();

	// child -> parent
	private static readonly string[][] parts = {
		new[] { "pelvis", "" }, new[] { "spine1", "pelvis" }, new[] { "head", "spine1" },
		new[] { "l upperarm", "spine1" }, new[] { "l forearm", "l upperarm" },
		new[] { "r upperarm", "spine1" }, new[] { "r forearm", "r upperarm" },
		new[] { "l thigh", "pelvis" }, new[] { "l calf", "l thigh" },
		new[] { "r thigh", "pelvis" }, new[] { "r calf", "r thigh" },
	};

	public static void Spawn(CharVisual v, Vector3 velocity) {
		Dictionary<string, Transform> bones = new Dictionary<string, Transform>();
		foreach (string[] pr in parts) {
			Transform t = v.Bone(pr[0]);
			// Returning here leaves the character untouched when any bone is missing.
			if (!t) { Plugin.Log.LogWarning("PAIN_RAGDOLL missing bone " + pr[0]); return; }
			bones[pr[0]] = t;
		}

		Transform pres = v.Presentation;
		// Keeping the world position detaches the visual in its current pose.
		pres.SetParent(null, true);
		if (v.Anim) v.Anim.Stop();
		v.Dying = true;
		v.enabled = false;
		if (v.Rig) v.Rig.localPosition = Vector3.zero;

		Dictionary<string, Rigidbody> bodies = new Dictionary<string, Rigidbody>();
		foreach (string[] pr in parts) {
			Transform t = bones[pr[0]];
			t.gameObject.layer = LayerIndex.debris.intVal;
			Rigidbody rb = t.gameObject.AddComponent<Rigidbody>();
			rb.mass = pr[0] == "pelvis" || pr[0] == "spine1" ? 8f : 3f;
			rb.drag = 0.2f;
			rb.angularDrag = 0.8f;
			// Bodies inherit 60% of the given velocity plus 1.5 upward, e.g. (10,0,0) becomes
			// (6,1.5,0).
			rb.velocity = velocity * 0.6f + Vector3.up * 1.5f;

			// capsule along the bone's dominant axis toward its first leading child, or up at the ends
			Transform child = null;
			foreach (Transform c in t) if (c.childCount > 0 || c.name.Contains("hand") || c.name.Contains("foot")) { child = c; break; }
			CapsuleCollider capsule = t.gameObject.AddComponent<CapsuleCollider>();
			float len = child ? child.localPosition.magnitude : 0.18f;
			// Radius is divided by the bone's world x scale so the world-space thickness stays
			// fixed: at scale 0.5 a limb's 0.06 becomes 0.12 local, 0.06 in the world.
			float sc = Mathf.Max(0.01f, t.lossyScale.x);
			capsule.radius = (pr[0] == "pelvis" || pr[0] == "spine1" ? 0.13f : pr[0] == "head" ? 0.11f : 0.06f) / sc;
			capsule.height = Mathf.Max(capsule.radius * 2f, len);
			Vector3 dir = child ? child.localPosition.normalized : Vector3.up;
			// Picks the axis index (0 x, 1 y, 2 z) of the direction's largest component, ties
			// going to the later axis; the center sits halfway along the bone.
			capsule.direction = Mathf.Abs(dir.x) > Mathf.Abs(dir.y) ? (Mathf.Abs(dir.x) > Mathf.Abs(dir.z) ? 0 : 2) : (Mathf.Abs(dir.y) > Mathf.Abs(dir.z) ? 1 : 2);
			capsule.center = dir * len * 0.5f;

			bodies[pr[0]] = rb;

			if (pr[1] != "") {
				CharacterJoint j = t.gameObject.AddComponent<CharacterJoint>();
				j.connectedBody = bodies[pr[1]];
				j.enableProjection = true;
				// Twist is limited to ±30 degrees and swing to 45.
				SoftJointLimit lo = j.lowTwistLimit; lo.limit = -30f; j.lowTwistLimit = lo;
				SoftJointLimit hi = j.highTwistLimit; hi.limit = 30f; j.highTwistLimit = hi;
				SoftJointLimit sw = j.swing1Limit; sw.limit = 45f; j.swing1Limit = sw;
			}
		}

		// don't collide with any character body
		foreach (Collider mine in pres.GetComponentsInChildren<Collider>())
			foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
				if (b) foreach (Collider other in b.GetComponentsInChildren<Collider>())
					Physics.IgnoreCollision(mine, other);

		corpses.Enqueue(pres.gameObject);
		// Oldest corpses are destroyed first once more than four exist.
		while (corpses.Count > 4) { GameObject old = corpses.Dequeue(); if (old) UnityEngine.Object.Destroy(old); }
		UnityEngine.Object.Destroy(pres.gameObject, 14f);
		Plugin.Log.LogInfo("PAIN_RAGDOLL spawned");
	}
}
