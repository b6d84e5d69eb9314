/*
 * Creates two hidden, non-stacking, non-debuff buff definitions and appends each to Plugin.Buffs.
 * The content pack provider turns that list into an array at load time, so Build has to run before
 * content loading or the buffs are never registered.
 */
using RoR2;
using UnityEngine;

namespace PainMod
{
    public static class PainBuffs
    {
        public static BuffDef Suspended;
        public static BuffDef Launched;

        public static void Build()
        {
            Suspended = ScriptableObject.CreateInstance<BuffDef>();
            Suspended.name = "PainSuspended";
            Suspended.isHidden = true;
            Suspended.canStack = false;
            Suspended.isDebuff = false;
            Suspended.buffColor = PainFx.Rinne;
            Plugin.Buffs.Add(Suspended);

            Launched = ScriptableObject.CreateInstance<BuffDef>();
            Launched.name = "PainLaunched";
            Launched.isHidden = true;
            Launched.canStack = false;
            Launched.isDebuff = false;
            Launched.buffColor = PainFx.Pale;
            Plugin.Buffs.Add(Launched);
        }
    }
}
