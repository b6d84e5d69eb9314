/*
 * Death state that turns the character into a ragdoll: it runs the base death, plays the death
 * voice, then passes the visual and any PainRemoteMotion velocity to Ragdoll.Spawn, leaving
 * PlayDeathAnimation empty.
 */
using System;
using EntityStates;
using RoR2;
using UnityEngine;

namespace PainMod;

// dies as a ragdoll instead of playing a death animation
public sealed class PainDeath : GenericCharacterDeath {
	public override void OnEnter() {
		base.OnEnter();
		CharVisual vis = CharVisual.Find(characterBody);
		Snd.Voice(characterBody, "Death", 3f, false, 3, false);
		if (!vis) { Plugin.Log.LogWarning("PAIN_RAGDOLL no visual"); return; }
		// Spawn failures are logged so the death state still completes.
		try {
			PainRemoteMotion rm = PainRemoteMotion.For(characterBody);
			Ragdoll.Spawn(vis, rm ? rm.Velocity : Vector3.zero);
		} catch (Exception e) { Plugin.Log.LogWarning("PAIN_RAGDOLL " + e); }
	}

	public override void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
}
