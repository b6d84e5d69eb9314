// Stand-in for the game's skills (RoR2.Skills.SkillDef, SkillFamily, RoR2.GenericSkill,
// SkillLocator, SkillCatalog): stock, recharge and execution onto the named state machine. A
// plain stand-in written for this project from the plug-in's calls.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd;
        public bool isCombatSkill = true, mustKeyPress, cancelSprintingOnActivation = true, canceledFromSprinting;
        public int skillIndex = -1;

        public virtual Sprite GetCurrentIcon(GenericSkill skillSlot) { return icon; }
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            return skillSlot && skillSlot.stateMachine && skillSlot.stock >= requiredStock
                && skillSlot.stateMachine.CanInterruptState(interruptPriority);
        }
        public virtual bool IsReady(GenericSkill skillSlot) { return skillSlot && skillSlot.stock >= requiredStock; }
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityState state = InstantiateNextState(skillSlot);
            if (state == null || !skillSlot.stateMachine.SetInterruptState(state, interruptPriority)) return;
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            // The game's OnExecute ends by telling the body through
            // CharacterBody.OnSkillActivated, so on-skill-use effects run; this stub never
            // notifies the body.
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }
        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            Type t = activationState.stateType;
            if (t == null) return null;
            EntityState state = (EntityState)Activator.CreateInstance(t);
            if (state is BaseSkillState s) s.activatorSkillSlot = skillSlot;
            return state;
        }
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            EntityStateMachine m = skillSlot.stateMachine;
            if (beginSkillCooldownOnSkillEnd && m && m.state != null && m.state.GetType() == activationState.stateType) return;
            skillSlot.RunRecharge(deltaTime);
        }
        public virtual void OnAssigned(GenericSkill skillSlot) { }
        public virtual void OnUnassigned(GenericSkill skillSlot) { }
        public virtual int GetMaxStock(GenericSkill skillSlot) { return baseMaxStock; }
        public virtual float GetRechargeInterval(GenericSkill skillSlot) { return baseRechargeInterval; }
        public virtual int GetRechargeStock(GenericSkill skillSlot) { return rechargeStock; }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public int catalogIndex = -1;
        public SkillDef defaultSkillDef { get { return variants.Length > 0 ? variants[defaultVariantIndex].skillDef : null; } }
    }

    public static class SkillCatalog
    {
        static SkillDef[] skillDefs = new SkillDef[0];
        static SkillFamily[] skillFamilies = new SkillFamily[0];
        internal static void Set(IEnumerable<SkillDef> defs, IEnumerable<SkillFamily> families)
        {
            skillDefs = new List<SkillDef>(defs).ToArray();
            for (int i = 0; i < skillDefs.Length; i++) skillDefs[i].skillIndex = i;
            skillFamilies = new List<SkillFamily>(families).ToArray();
            for (int i = 0; i < skillFamilies.Length; i++) skillFamilies[i].catalogIndex = i;
        }
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public Node parent;
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        internal SkillFamily _skillFamily;
        public bool hideInCharacterSelect;
        public string loadoutTitleToken;
        public float cooldownScale = 1f, flatCooldownReduction, temporaryCooldownPenalty;
        public int stock;
        public float rechargeStopwatch;
        public int bonusStockFromBody;
        SkillDef m_SkillDef, m_BaseSkill, m_Override;
        EntityStateMachine m_StateMachine;

        public SkillFamily skillFamily { get { return _skillFamily; } }
        public SkillDef baseSkill
        {
            get { if (!m_BaseSkill && _skillFamily) m_BaseSkill = _skillFamily.defaultSkillDef; return m_BaseSkill; }
        }
        public SkillDef skillDef { get { if (!m_SkillDef) Assign(m_Override ? m_Override : baseSkill); return m_SkillDef; } }
        public CharacterBody characterBody { get; private set; }
        public EntityStateMachine stateMachine
        {
            get
            {
                if (!m_StateMachine && skillDef) m_StateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
                return m_StateMachine;
            }
        }
        public int maxStock { get { return skillDef ? skillDef.GetMaxStock(this) + bonusStockFromBody : 1; } }
        public float baseRechargeInterval { get { return skillDef ? skillDef.GetRechargeInterval(this) : 0f; } }
        /// <summary>
        /// The game also caps the scaled interval at baseRechargeInterval, so a skill with no
        /// cooldown keeps none, whereas here the 0.5 floor applies alone: with baseRechargeInterval
        /// 0, cooldownScale 1 and no reduction, this gives 0.5 seconds.
        /// </summary>
        public float finalRechargeInterval { get { return Mathf.Max(0.5f, baseRechargeInterval * cooldownScale - flatCooldownReduction) + temporaryCooldownPenalty; } }
        public float cooldownRemaining { get { return stock >= maxStock ? 0f : finalRechargeInterval - rechargeStopwatch; } }
        public Sprite icon { get { return skillDef ? skillDef.GetCurrentIcon(this) : null; } }

        void Awake() { characterBody = GetComponent<CharacterBody>(); }
        void Start() { if (skillDef) stock = maxStock; }

        void Assign(SkillDef def)
        {
            if (m_SkillDef) m_SkillDef.OnUnassigned(this);
            m_SkillDef = def;
            m_StateMachine = null;
            if (!def) return;
            def.OnAssigned(this);
            if (def.fullRestockOnAssign) stock = maxStock;
        }

        void FixedUpdate() { if (skillDef) skillDef.OnFixedUpdate(this, Time.fixedDeltaTime); }

        internal void RunRecharge(float dt)
        {
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                rechargeStopwatch -= finalRechargeInterval;
                stock = Mathf.Min(maxStock, stock + (skillDef ? skillDef.GetRechargeStock(this) : 1));
            }
        }

        public bool CanExecute() { return skillDef && skillDef.CanExecute(this); }
        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            return true;
        }
        public void DeductStock(int count) { stock = Mathf.Max(0, stock - count); }
        public void AddOneStock() { stock = Mathf.Min(maxStock, stock + 1); }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable]
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        public GenericSkill GetSkill(SkillSlot slot)
        {
            switch (slot)
            {
                case SkillSlot.Primary: return primary;
                case SkillSlot.Secondary: return secondary;
                case SkillSlot.Utility: return utility;
                case SkillSlot.Special: return special;
            }
            return null;
        }
    }
}
