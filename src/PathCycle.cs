/*
 * Skill state that steps the Six Paths selection one Path forward on the owning client only, plays
 * a click wherever it runs, and hands back to the main state after 0.05 s; any interrupt priority
 * may cut it short.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace PainMod
{
    // X key: selects which Path the next C deploys. No animation lock.
    public sealed class PathCycle : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var sp = SixPaths.For(characterBody);
            if (isAuthority) sp.Next();
            Util.PlaySound("Play_UI_menuClick", gameObject);
            if (isAuthority) Plugin.Log.LogInfo("PAIN_PATHS select " + sp.Selected);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= 0.05f) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
    }
}
