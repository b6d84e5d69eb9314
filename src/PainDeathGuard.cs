using System;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using EntityStates;

namespace PainMod {
    /// When a body with active Pain control dies, the control is ended and the body is watched.
    /// On each following fixed update we wait for the death state machine to enter, or to queue,
    /// its death state.  If neither happens, the ordinary death state is queued again, up to five
    /// times.  After three seconds the horizontal distance moved and the current state are logged.
    public sealed class PainDeathGuard : MonoBehaviour {
        static bool hooked;
        CharacterBody b; string tag0; float t0; Vector3 p0;
        CharacterDeathBehavior cdb; bool entered; int fixes;
        public static void Install() {
            if (hooked) return; hooked = true;
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }
        static void OnDeath(DamageReport r) {
            try {
                if (!NetworkServer.active || r == null || !r.victimBody) return;
                var g = PainGravity.Get(r.victimBody);
                if (!g) return;
                string tag = g.sourceTag;
                if (g.enabled && g.mode != GravMode.None) g.EndControl(false);
                Watch(r.victimBody, tag);
            } catch (Exception e) { Plugin.Log.LogWarning("PAIN_DEATH guard " + e.Message); }
        }
        public static void Watch(CharacterBody b, string tag) {
            // Only one guard is kept per body, so a repeated death report is ignored.
            if (!NetworkServer.active || !b || b.GetComponent<PainDeathGuard>()) return;
            var g = b.gameObject.AddComponent<PainDeathGuard>();
            g.b=b; g.tag0=tag; g.t0=Time.fixedTime; g.p0=b.corePosition;
            g.cdb = b.GetComponent<CharacterDeathBehavior>();
        }
        bool IsDeath(EntityState s) { return s!=null && (s is GenericCharacterDeath || (cdb && s.GetType()==cdb.deathState.stateType)); }
        void FixedUpdate() {
            // Without a server or a death state machine, the guard removes itself without logging.
            if (!NetworkServer.active || !b || !cdb || !cdb.deathStateMachine) { Destroy(this); return; }
            var m=cdb.deathStateMachine; float age=Time.fixedTime-t0;
            if (!entered && IsDeath(m.state)) { entered=true; Plugin.Log.LogInfo("PAIN_DEATH "+PainGravity.Name(b)+" state="+m.state.GetType().Name+" after="+age.ToString("0.00")+"s by="+tag0+(fixes>0?" repaired="+fixes:"")); }
            // Checking nextState keeps an already queued death state from being replaced. The cap
            // of five stops the re-queueing if the death state never starts.
            if (!entered && !IsDeath(m.nextState) && fixes<5) { fixes++; m.SetNextState(EntityStateCatalog.InstantiateState(ref cdb.deathState)); Plugin.Log.LogWarning("PAIN_DEATHFIX "+PainGravity.Name(b)+" found "+(m.state!=null?m.state.GetType().Name:"null")+" -> death state queued again"); }
            // Only the horizontal distance is measured, so falling does not count: moving from
            // (0,10,0) to (3,0,4) logs moved=5.0m. The guard is removed at three seconds whether
            // or not death began.
            if (age>=3f) { var p=b.corePosition; float mv=new Vector2(p.x-p0.x,p.z-p0.z).magnitude; Plugin.Log.LogInfo("PAIN_DEATH_CHECK "+PainGravity.Name(b)+" +3s moved="+mv.ToString("0.0")+"m state="+(m.state!=null?m.state.GetType().Name:"null")); Destroy(this); }
        }
    }
}
