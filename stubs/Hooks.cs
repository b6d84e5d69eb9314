// Stand-in for MonoMod's generated hook events on the game's methods (namespaces On.RoR2 and
// On.RoR2.UI): each event keeps its hooks, and the stand-in's method runs through them, the
// last added outermost, down to its own body. A plain stand-in written for this project.
using System;
using System.Collections.Generic;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        static readonly List<hook_TakeDamage> takeDamage = new List<hook_TakeDamage>();
        public static event hook_TakeDamage TakeDamage { add { takeDamage.Add(value); } remove { takeDamage.Remove(value); } }
        internal static void CallTakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo info, orig_TakeDamage inner)
        {
            orig_TakeDamage call = inner;
            foreach (hook_TakeDamage h in takeDamage.ToArray()) { var next = call; var hook = h; call = (s, d) => hook(next, s, d); }
            call(self, info);
        }
    }

    public static class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);
        static readonly List<hook_PreMove> preMove = new List<hook_PreMove>();
        public static event hook_PreMove PreMove { add { preMove.Add(value); } remove { preMove.Remove(value); } }
        internal static void CallPreMove(global::RoR2.CharacterMotor self, float deltaTime, orig_PreMove inner)
        {
            orig_PreMove call = inner;
            foreach (hook_PreMove h in preMove.ToArray()) { var next = call; var hook = h; call = (s, d) => hook(next, s, d); }
            call(self, deltaTime);
        }
    }

    public static class LocalUser
    {
        public delegate void orig_ApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self);
        public delegate void hook_ApplyUserProfileBindingsToRewiredPlayer(orig_ApplyUserProfileBindingsToRewiredPlayer orig, global::RoR2.LocalUser self);
        static readonly List<hook_ApplyUserProfileBindingsToRewiredPlayer> apply = new List<hook_ApplyUserProfileBindingsToRewiredPlayer>();
        public static event hook_ApplyUserProfileBindingsToRewiredPlayer ApplyUserProfileBindingsToRewiredPlayer
        {
            add { apply.Add(value); }
            remove { apply.Remove(value); }
        }
        internal static void CallApplyUserProfileBindingsToRewiredPlayer(global::RoR2.LocalUser self, orig_ApplyUserProfileBindingsToRewiredPlayer inner)
        {
            orig_ApplyUserProfileBindingsToRewiredPlayer call = inner;
            foreach (var h in apply.ToArray()) { var next = call; var hook = h; call = s => hook(next, s); }
            call(self);
        }
    }
}

namespace On.RoR2.UI
{
    using global::RoR2;
    using Panel = global::RoR2.UI.LoadoutPanelController;

    public static class LoadoutPanelController
    {
        public delegate void orig_Rebuild(Panel self);
        public delegate void hook_Rebuild(orig_Rebuild orig, Panel self);
        static readonly List<hook_Rebuild> rebuild = new List<hook_Rebuild>();
        public static event hook_Rebuild Rebuild { add { rebuild.Add(value); } remove { rebuild.Remove(value); } }
        internal static void CallRebuild(Panel self, orig_Rebuild inner)
        {
            orig_Rebuild call = inner;
            foreach (var h in rebuild.ToArray()) { var next = call; var hook = h; call = s => hook(next, s); }
            call(self);
        }

        public static class Row
        {
            public delegate Panel.Row orig_FromSkin(Panel owner, BodyIndex bodyIndex);
            public delegate Panel.Row hook_FromSkin(orig_FromSkin orig, Panel owner, BodyIndex bodyIndex);
            public delegate Panel.Row orig_FromSkillSlot(Panel owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot);
            public delegate Panel.Row hook_FromSkillSlot(orig_FromSkillSlot orig, Panel owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot);
            static readonly List<hook_FromSkin> fromSkin = new List<hook_FromSkin>();
            static readonly List<hook_FromSkillSlot> fromSkillSlot = new List<hook_FromSkillSlot>();
            public static event hook_FromSkin FromSkin { add { fromSkin.Add(value); } remove { fromSkin.Remove(value); } }
            public static event hook_FromSkillSlot FromSkillSlot { add { fromSkillSlot.Add(value); } remove { fromSkillSlot.Remove(value); } }
            internal static Panel.Row CallFromSkin(Panel owner, BodyIndex bodyIndex, orig_FromSkin inner)
            {
                orig_FromSkin call = inner;
                foreach (var h in fromSkin.ToArray()) { var next = call; var hook = h; call = (o, b) => hook(next, o, b); }
                return call(owner, bodyIndex);
            }
            internal static Panel.Row CallFromSkillSlot(Panel owner, BodyIndex bodyIndex, int index, GenericSkill slot, orig_FromSkillSlot inner)
            {
                orig_FromSkillSlot call = inner;
                foreach (var h in fromSkillSlot.ToArray()) { var next = call; var hook = h; call = (o, b, i, s) => hook(next, o, b, i, s); }
                return call(owner, bodyIndex, index, slot);
            }
        }
    }
}
