// Stand-in for the game's entity states (namespace EntityStates) and its state machines
// (RoR2.EntityStateMachine, NetworkStateMachine, EntityStateCatalog): a plain stand-in written
// for this project from the plug-in's calls. States run on the machine's FixedUpdate and Update.
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    [Serializable]
    public struct SerializableEntityStateType
    {
        public string _typeName;
        public SerializableEntityStateType(Type stateType) { _typeName = stateType != null ? stateType.AssemblyQualifiedName : ""; }
        public Type stateType
        {
            get { return string.IsNullOrEmpty(_typeName) ? null : Type.GetType(_typeName) ?? EntityStateCatalog.Find(_typeName); }
            set { _typeName = value != null ? value.AssemblyQualifiedName : ""; }
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge, age;

        public GameObject gameObject { get { return outer ? outer.gameObject : null; } }
        public Transform transform { get { return outer ? outer.transform : null; } }
        public CharacterBody characterBody { get { return outer ? outer.commonComponents.characterBody : null; } }
        public CharacterMotor characterMotor { get { return outer ? outer.commonComponents.characterMotor : null; } }
        public CharacterDirection characterDirection { get { return outer ? outer.commonComponents.characterDirection : null; } }
        public InputBankTest inputBank { get { return outer ? outer.commonComponents.inputBank : null; } }
        public SkillLocator skillLocator { get { return outer ? outer.commonComponents.skillLocator : null; } }
        public bool isAuthority { get { return outer && outer.networkIdentity ? outer.networkIdentity.hasAuthority : true; } }

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Any; }
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        public T GetComponent<T>() where T : Component { return outer ? outer.GetComponent<T>() : null; }
    }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f, damageStat, critStat, moveSpeedStat;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                attackSpeedStat = characterBody.attackSpeed;
                damageStat = characterBody.damage;
                critStat = characterBody.crit;
                moveSpeedStat = characterBody.moveSpeed;
            }
        }
        public Ray GetAimRay()
        {
            if (inputBank) return new Ray(inputBank.aimOrigin, inputBank.aimDirection);
            return new Ray(transform.position, transform.forward);
        }
        public void StartAimMode(float duration = 2f, bool snap = false) { StartAimMode(GetAimRay(), duration, snap); }
        public void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection && aimRay.direction != Vector3.zero)
                characterDirection.forward = aimRay.direction;
            if (characterBody) characterBody.SetAimTimer(duration);
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;
    }

    public class Idle : EntityState { }

    public class GenericCharacterMain : BaseState
    {
        public bool jumpInputReceived, sprintInputReceived;
        public Vector3 moveVector, aimDirection;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.onHitGround += OnLanded;
        }
        public override void OnExit()
        {
            if (characterMotor) characterMotor.onHitGround -= OnLanded;
            base.OnExit();
        }
        void OnLanded() { if (characterMotor) characterMotor.jumpCount = 0; }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            GatherInputs();
            HandleMovements();
            PerformInputs();
        }

        public virtual void GatherInputs()
        {
            if (!inputBank) return;
            moveVector = inputBank.moveVector;
            aimDirection = inputBank.aimDirection;
            jumpInputReceived = inputBank.jump.justPressed;
            sprintInputReceived |= inputBank.sprint.down;
        }

        public virtual void HandleMovements()
        {
            if (characterMotor) characterMotor.moveDirection = moveVector;
            if (characterDirection)
            {
                Vector3 flat = aimDirection;
                flat.y = 0f;
                if (flat.sqrMagnitude > 1e-4f) characterDirection.moveVector = flat;
            }
            if (characterBody && isAuthority)
                characterBody.isSprinting = sprintInputReceived && moveVector.sqrMagnitude > 0.01f;
            sprintInputReceived = false;
        }

        public virtual void PerformInputs()
        {
            if (!isAuthority || !inputBank || !skillLocator) return;
            Fire(skillLocator.primary, inputBank.skill1);
            Fire(skillLocator.secondary, inputBank.skill2);
            Fire(skillLocator.utility, inputBank.skill3);
            Fire(skillLocator.special, inputBank.skill4);
            var extra = GetComponent<ExtraSkillSlots.ExtraSkillLocator>();
            var extraInput = GetComponent<ExtraSkillSlots.ExtraInputBankTest>();
            if (extra && extraInput)
            {
                Fire(extra.extraFirst, extraInput.extraSkill1);
                Fire(extra.extraSecond, extraInput.extraSkill2);
                Fire(extra.extraThird, extraInput.extraSkill3);
                Fire(extra.extraFourth, extraInput.extraSkill4);
            }
            ProcessJump();
        }

        static void Fire(GenericSkill skill, InputBankTest.ButtonState button)
        {
            if (!skill || !button.down || !skill.skillDef) return;
            if (skill.skillDef.mustKeyPress && !button.justPressed) return;
            skill.ExecuteIfReady();
        }

        public virtual void ProcessJump()
        {
            if (!jumpInputReceived || !characterBody || !characterMotor) return;
            jumpInputReceived = false;
            if (characterMotor.jumpCount >= characterBody.maxJumpCount) return;
            Vector3 v = characterMotor.velocity;
            v.y = characterBody.jumpPower;
            characterMotor.velocity = v;
            characterMotor.Motor.ForceUnground();
            characterMotor.jumpCount++;
        }
    }

    public class StunState : BaseState
    {
        public float stunDuration = 1f;
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Frozen; }
    }

    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            PlayDeathAnimation();
        }
        /// <summary>
        /// The body is empty in this stub, so a dying character plays no animation; the game's
        /// GenericCharacterDeath plays the death animation on the character's model here.
        /// </summary>
        public virtual void PlayDeathAnimation(float crossfadeDuration = 0.1f) { }
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }
    }
}

namespace RoR2
{
    using EntityStates;

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public EntityState state;
        public EntityState nextState;
        public NetworkIdentity networkIdentity;
        internal CommonComponentCache commonComponents;

        internal struct CommonComponentCache
        {
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public RigidbodyMotor rigidbodyMotor;
            public Rigidbody rigidbody;
            public InputBankTest inputBank;
            public HealthComponent healthComponent;
            public SkillLocator skillLocator;
            public TeamComponent teamComponent;
            public ModelLocator modelLocator;
        }

        void Awake()
        {
            networkIdentity = GetComponent<NetworkIdentity>();
            commonComponents = new CommonComponentCache
            {
                characterBody = GetComponent<CharacterBody>(),
                characterMotor = GetComponent<CharacterMotor>(),
                characterDirection = GetComponent<CharacterDirection>(),
                rigidbodyMotor = GetComponent<RigidbodyMotor>(),
                rigidbody = GetComponent<Rigidbody>(),
                inputBank = GetComponent<InputBankTest>(),
                healthComponent = GetComponent<HealthComponent>(),
                skillLocator = GetComponent<SkillLocator>(),
                teamComponent = GetComponent<TeamComponent>(),
                modelLocator = GetComponent<ModelLocator>()
            };
            state = new Uninitialized { outer = this };
        }

        void Start()
        {
            Type t = initialStateType.stateType ?? mainStateType.stateType ?? typeof(Idle);
            if (state is Uninitialized) SetState(Instantiate(t));
        }

        sealed class Uninitialized : EntityState { }

        static EntityState Instantiate(Type t) { return (EntityState)Activator.CreateInstance(t); }

        public void SetNextState(EntityState newNextState) { nextState = newNextState; }
        public void SetNextStateToMain() { SetNextState(Instantiate(mainStateType.stateType ?? typeof(Idle))); }
        public bool CanInterruptState(InterruptPriority p)
        {
            return (nextState ?? state) == null || p >= (nextState ?? state).GetMinimumInterruptPriority();
        }
        public bool SetInterruptState(EntityState newNextState, InterruptPriority p)
        {
            if (!CanInterruptState(p)) return false;
            SetNextState(newNextState);
            return true;
        }
        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            EntityState old = state;
            state = newState;
            if (old != null) Try(old.OnExit);
            Try(newState.OnEnter);
        }

        static void Try(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state != null) Try(state.FixedUpdate);
            if (nextState != null) SetState(nextState);
        }

        void Update()
        {
            if (state != null) Try(state.Update);
        }

        void OnDestroy()
        {
            if (state != null) Try(state.OnExit);
            state = null;
        }

        public static EntityStateMachine FindByCustomName(GameObject go, string customName)
        {
            foreach (EntityStateMachine m in go.GetComponents<EntityStateMachine>())
                if (m.customName == customName) return m;
            return null;
        }
    }

    public class NetworkStateMachine : NetworkBehaviour
    {
        /// <summary>
        /// This stub keeps only the list of machines and sends nothing over the network; the game's
        /// NetworkStateMachine sends state changes made with authority to the other peers and
        /// applies the ones it receives.
        /// </summary>
        internal EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }

    public static class EntityStateCatalog
    {
        static readonly List<Type> types = new List<Type>();
        /// <summary>
        /// The catalog here holds only the types passed to SetTypes, so before that call Find
        /// returns null and GetStateIndex returns -1 for every type; the game builds its catalog
        /// from the loaded content at startup.
        /// </summary>
        internal static void SetTypes(IEnumerable<Type> all) { types.Clear(); types.AddRange(all); }
        public static int GetStateIndex(Type t) { return types.IndexOf(t); }
        public static EntityState InstantiateState(ref SerializableEntityStateType serializableStateType)
        {
            Type t = serializableStateType.stateType;
            return t != null ? (EntityState)Activator.CreateInstance(t) : null;
        }
        internal static Type Find(string name)
        {
            foreach (Type t in types) if (t.FullName == name || t.AssemblyQualifiedName == name) return t;
            return null;
        }
    }
}
