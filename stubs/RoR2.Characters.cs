// Stand-in for the game's character pipeline (namespace RoR2): CharacterBody with its stats and
// buffs, HealthComponent with damage, force and death, teams, hurtboxes, models, input banks,
// masters and player control. A plain stand-in written for this project from the plug-in's calls;
// it is not the game's code.
using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum HullClassification { Human, Golem, BeetleQueen, Count }
    public enum DamageColorIndex : byte { Default, Poison, CritHeal, Item, Heal, WeakPoint, Bleed, Count }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, ResetCooldownsOnKill = 4, SlowOnHit = 8, BypassOneShotProtection = 16,
        Stun1s = 32, IgniteOnHit = 64, Freeze2s = 128, BypassBlock = 256, Silent = 512, AOE = 1024
    }
    [Flags]
    public enum DamageTypeExtended : ulong { Generic = 0 }
    [Flags]
    public enum DamageSource : byte { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, DOT = 32, Hazard = 64 }

    [Serializable]
    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;
        public DamageTypeCombo(DamageTypeCombo type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type.damageType;
            damageTypeExtended = type.damageTypeExtended | extended;
            damageSource = source;
        }
        public DamageTypeCombo(DamageType type, DamageTypeExtended extended, DamageSource source)
        {
            damageType = type;
            damageTypeExtended = extended;
            damageSource = source;
        }
        public static implicit operator DamageTypeCombo(DamageType t) { return new DamageTypeCombo(t, DamageTypeExtended.Generic, DamageSource.NoneSpecified); }
        public static bool operator ==(DamageTypeCombo a, DamageType b) { return a.damageType == b; }
        public static bool operator !=(DamageTypeCombo a, DamageType b) { return a.damageType != b; }
        public override bool Equals(object o) { return o is DamageTypeCombo c && c.damageType == damageType && c.damageSource == damageSource; }
        public override int GetHashCode() { return (int)damageType; }
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject inflictor, attacker;
        public Vector3 position, force;
        public bool rejected;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster victimMaster, attackerMaster;
        public GameObject attacker;
        public TeamIndex victimTeamIndex, attackerTeamIndex;
        public float damageDealt;
        public BodyIndex victimBodyIndex;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt, float combinedHealthBeforeDamage)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = victimBody && victimBody.teamComponent ? victimBody.teamComponent.teamIndex : TeamIndex.None;
            victimBodyIndex = victimBody ? victimBody.bodyIndex : BodyIndex.None;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = attackerBody && attackerBody.teamComponent ? attackerBody.teamComponent.teamIndex : TeamIndex.None;
        }
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isHidden;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public static class BuffCatalog
    {
        internal static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount { get { return buffDefs.Length; } }
        public static BuffDef GetBuffDef(BuffIndex i) { return i >= 0 && (int)i < buffDefs.Length ? buffDefs[(int)i] : null; }
        internal static void SetBuffDefs(IEnumerable<BuffDef> defs)
        {
            buffDefs = new List<BuffDef>(defs).ToArray();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
        }
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef HiddenInvincibility = Make("bdHiddenInvincibility", false, true);
            public static BuffDef Slow80 = Make("bdSlow80", true, false);
            public static BuffDef Immune = Make("bdImmune", false, false);
            public static BuffDef Cloak = Make("bdCloak", false, false);
            static BuffDef Make(string name, bool debuff, bool hidden)
            {
                var d = ScriptableObject.CreateInstance<BuffDef>();
                d.name = name;
                d.isDebuff = debuff;
                d.isHidden = hidden;
                return d;
            }
            internal static IEnumerable<BuffDef> All() { return new[] { HiddenInvincibility, Slow80, Immune, Cloak }; }
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        [SerializeField] TeamIndex _teamIndex = TeamIndex.None;
        public CharacterBody body { get; private set; }
        public TeamIndex teamIndex
        {
            get { return _teamIndex; }
            set
            {
                if (_teamIndex == value) return;
                Remove();
                _teamIndex = value;
                Add();
            }
        }
        static readonly List<TeamComponent>[] members = { new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>(), new List<TeamComponent>() };
        public static IReadOnlyList<TeamComponent> GetTeamMembers(TeamIndex team)
        {
            return team >= 0 && team < TeamIndex.Count ? members[(int)team] : new List<TeamComponent>();
        }
        void Add() { if (isActiveAndEnabled && _teamIndex >= 0 && _teamIndex < TeamIndex.Count) members[(int)_teamIndex].Add(this); }
        void Remove() { if (_teamIndex >= 0 && _teamIndex < TeamIndex.Count) members[(int)_teamIndex].Remove(this); }
        void Awake() { body = GetComponent<CharacterBody>(); }
        void OnEnable() { Add(); }
        void OnDisable() { Remove(); }
    }

    public static class FriendlyFireManager
    {
        public enum FriendlyFireMode { Off, FriendlyFire, FreeForAll }
        public static FriendlyFireMode friendlyFireMode = FriendlyFireMode.Off;
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam)
        {
            if (!victim) return false;
            TeamComponent tc = victim.GetComponent<TeamComponent>();
            return friendlyFireMode != FriendlyFireMode.Off || !tc || tc.teamIndex != attackerTeam;
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public short indexInGroup = -1;
        public TeamIndex teamIndex = TeamIndex.None;
        Collider m_Collider;
        public Collider collider { get { if (!m_Collider) m_Collider = GetComponent<Collider>(); return m_Collider; } }
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public void OnValidate() { }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }
        public NameTransformPair[] transformPairs = new NameTransformPair[0];
    }

    public class ModelLocator : MonoBehaviour
    {
        [SerializeField] Transform _modelTransform;
        public Transform modelBaseTransform;
        public Transform modelParentTransform { get { return modelBaseTransform; } }
        public Transform modelTransform
        {
            get { return _modelTransform; }
            set { _modelTransform = value; }
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public SkinnedMeshRenderer mainSkinnedMeshRenderer;
        public int invisibilityCount;
        public VisibilityLevel visibility = VisibilityLevel.Visible;
        public enum VisibilityLevel { Invisible, Cloaked, Revealed, Visible }

        void LateUpdate()
        {
            bool hidden = invisibilityCount > 0 || visibility == VisibilityLevel.Invisible;
            foreach (RendererInfo info in baseRendererInfos)
                if (info.renderer) info.renderer.forceRenderingOff = hidden;
        }
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        public DisplayRuleGroup[] runtimeItemRuleGroups = new DisplayRuleGroup[0];
        public DisplayRuleGroup[] runtimeEquipmentRuleGroups = new DisplayRuleGroup[0];
    }
    [Serializable]
    public struct DisplayRuleGroup { public ItemDisplayRule[] rules; }
    [Serializable]
    public struct ItemDisplayRule
    {
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public float turnSpeed = 720f;
        public float yaw;
        public Vector3 forward
        {
            get { return Quaternion.Euler(0f, yaw, 0f) * Vector3.forward; }
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude > 1e-6f) yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }
        void Start() { if (!targetTransform) { ModelLocator ml = GetComponent<ModelLocator>(); if (ml) targetTransform = ml.modelBaseTransform; } }
        void Apply() { if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f); }
        void FixedUpdate()
        {
            Vector3 m = moveVector;
            m.y = 0f;
            if (m.sqrMagnitude > 1e-6f)
                yaw = Mathf.MoveTowardsAngle(yaw, Mathf.Atan2(m.x, m.z) * Mathf.Rad2Deg, turnSpeed * Time.fixedDeltaTime);
            Apply();
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down, wasDown, hasPressBeenClaimed;
            public bool justPressed { get { return down && !wasDown; } }
            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        Vector3 m_AimDirection = Vector3.forward;
        CharacterBody body;
        void Awake() { body = GetComponent<CharacterBody>(); }
        public Vector3 aimDirection
        {
            get { return m_AimDirection; }
            set { m_AimDirection = value.sqrMagnitude > 1e-8f ? value.normalized : Vector3.forward; }
        }
        public Vector3 aimOrigin { get { return body ? body.aimOrigin : transform.position; } }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            if (deathStateMachine)
            {
                Type t = deathState.stateType ?? typeof(GenericCharacterDeath);
                deathStateMachine.SetNextState((EntityState)Activator.CreateInstance(t));
            }
            foreach (EntityStateMachine m in idleStateMachine)
                if (m) m.SetNextState(new Idle());
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];
        public bool canBeStunned = true;
        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine) return;
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
            foreach (EntityStateMachine m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onServerDamageDealt;
        void Awake() { instance = this; }
        /// <summary>
        /// Empty in this stub, while the game's OnHitEnemy applies on-hit item procs and damage
        /// types such as SlowOnHit, Stun1s and IgniteOnHit.
        /// </summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }
        /// <summary>
        /// Empty in this stub, while the game's OnHitAll runs the on-hit item effects that apply to
        /// any hit object.
        /// </summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
        internal static void RaiseDeath(DamageReport r) { onCharacterDeathGlobal?.Invoke(r); }
        internal static void RaiseDamage(DamageReport r) { onServerDamageDealt?.Invoke(r); }
    }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, ImmuneToGoo = 8, ImmuneToExecutes = 16,
            SprintAnyDirection = 32, ResistantToAOE = 64, HasBackstabPassive = 128, ImmuneToVoidDeath = 256, OverheatImmune = 512,
            Void = 1024, ImmuneToLava = 2048
        }

        public string baseNameToken, subtitleNameToken;
        public BodyFlags bodyFlags;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen = 1f, levelRegen = 0.2f, baseMaxShield, levelMaxShield;
        public float baseMoveSpeed = 7f, levelMoveSpeed, baseAcceleration = 80f, levelAcceleration;
        public float baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f, baseAttackSpeed = 1f, levelAttackSpeed, baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;
        public bool isChampion;
        public Color bodyColor = Color.white;
        public Texture portraitIcon;
        public HullClassification hullClassification;
        public Transform aimOriginTransform, coreTransform;
        public float bestFitRadius = 1f;

        public float level = 1f;
        public float maxHealth, regen, maxShield, moveSpeed, acceleration, jumpPower, damage, attackSpeed = 1f, crit, armor;
        public int maxJumpCount = 1;
        public bool isSprinting;
        public BodyIndex bodyIndex = BodyIndex.None;
        public CharacterMaster master;
        bool statsDirty = true;
        float aimTimer;
        int[] buffs = new int[0];
        readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        struct TimedBuff { public BuffIndex buff; public float timer; }

        public HealthComponent healthComponent { get; private set; }
        public CharacterMotor characterMotor { get; private set; }
        public CharacterDirection characterDirection { get; private set; }
        public InputBankTest inputBank { get; private set; }
        public SkillLocator skillLocator { get; private set; }
        public ModelLocator modelLocator { get; private set; }
        public TeamComponent teamComponent { get; private set; }
        public HurtBoxGroup hurtBoxGroup { get; private set; }
        public HurtBox mainHurtBox { get; private set; }
        public RigidbodyMotor rigidbodyMotor { get; private set; }
        public NetworkIdentity networkIdentity { get; private set; }
        public Rigidbody rigidbody { get; private set; }
        public bool isBoss { get { return master && master.isBoss; } }
        public bool hasEffectiveAuthority { get { return hasAuthority || NetworkServer.active && (!master || !master.playerCharacterMasterController); } }
        public Vector3 corePosition { get { return coreTransform ? coreTransform.position : transform.position; } }
        public Vector3 footPosition
        {
            get
            {
                Vector3 p = transform.position;
                if (characterMotor && characterMotor.capsuleCollider)
                    p.y += characterMotor.capsuleCollider.center.y - characterMotor.capsuleCollider.height * 0.5f;
                return p;
            }
        }
        public Vector3 aimOrigin { get { return aimOriginTransform ? aimOriginTransform.position : corePosition; } }
        public float radius
        {
            get
            {
                if (characterMotor && characterMotor.capsuleCollider) return characterMotor.capsuleCollider.radius;
                return bestFitRadius;
            }
        }
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList { get { return instances; } }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            characterMotor = GetComponent<CharacterMotor>();
            characterDirection = GetComponent<CharacterDirection>();
            inputBank = GetComponent<InputBankTest>();
            skillLocator = GetComponent<SkillLocator>();
            modelLocator = GetComponent<ModelLocator>();
            teamComponent = GetComponent<TeamComponent>();
            rigidbodyMotor = GetComponent<RigidbodyMotor>();
            rigidbody = GetComponent<Rigidbody>();
            networkIdentity = GetComponent<NetworkIdentity>();
            if (modelLocator && modelLocator.modelTransform)
            {
                hurtBoxGroup = modelLocator.modelTransform.GetComponent<HurtBoxGroup>();
                if (hurtBoxGroup) mainHurtBox = hurtBoxGroup.mainHurtBox;
                CharacterModel cm = modelLocator.modelTransform.GetComponent<CharacterModel>();
                if (cm) cm.body = this;
            }
            buffs = new int[Math.Max(BuffCatalog.buffCount, 1)];
            RecalculateStats();
        }

        void Start()
        {
            RecalculateStats();
            if (healthComponent && healthComponent.health <= 0f && healthComponent.alive) healthComponent.health = maxHealth;
        }

        void FixedUpdate()
        {
            aimTimer -= Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                TimedBuff t = timedBuffs[i];
                t.timer -= Time.fixedDeltaTime;
                if (t.timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(t.buff);
                }
                else timedBuffs[i] = t;
            }
            if (statsDirty) RecalculateStats();
        }

        public void MarkAllStatsDirty() { statsDirty = true; }
        public void SetAimTimer(float duration) { aimTimer = duration; }
        public bool RollCrit() { return Util.CheckRoll(crit, master); }

        public void RecalculateStats()
        {
            statsDirty = false;
            var args = RecalculateStatsAPI.Collect(this);
            float lv = level - 1f;
            float oldMax = maxHealth;
            maxHealth = (baseMaxHealth + levelMaxHealth * lv + args.baseHealthAdd) * (1f + args.healthMultAdd);
            maxShield = baseMaxShield + levelMaxShield * lv + args.baseShieldAdd;
            regen = (baseRegen + levelRegen * lv + args.baseRegenAdd) * (1f + args.regenMultAdd);
            float speedReduction = args.moveSpeedReductionMultAdd + (HasBuff(RoR2Content.Buffs.Slow80) ? 0.8f : 0f);
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv + args.baseMoveSpeedAdd) * (1f + args.moveSpeedMultAdd) / (1f + speedReduction);
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            acceleration = (baseAcceleration + levelAcceleration * lv) * moveSpeed / Mathf.Max(0.01f, baseMoveSpeed);
            jumpPower = (baseJumpPower + levelJumpPower * lv + args.baseJumpPowerAdd) * (1f + args.jumpPowerMultAdd);
            maxJumpCount = baseJumpCount + args.jumpCountAdd;
            damage = (baseDamage + levelDamage * lv + args.baseDamageAdd) * (1f + args.damageMultAdd);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv + args.baseAttackSpeedAdd) * (1f + args.attackSpeedMultAdd);
            crit = baseCrit + levelCrit * lv + args.critAdd;
            armor = baseArmor + levelArmor * lv + args.armorAdd;
            if (healthComponent && oldMax > 0f && maxHealth > oldMax && healthComponent.alive)
                healthComponent.health += maxHealth - oldMax;
        }

        public bool HasBuff(BuffDef def) { return def && HasBuff(def.buffIndex); }
        public bool HasBuff(BuffIndex i) { return GetBuffCount(i) > 0; }
        public int GetBuffCount(BuffIndex i) { return i >= 0 && (int)i < buffs.Length ? buffs[(int)i] : 0; }
        public void AddBuff(BuffDef def) { if (def) AddBuff(def.buffIndex); }
        public void AddBuff(BuffIndex i)
        {
            if (i < 0) return;
            if ((int)i >= buffs.Length) Array.Resize(ref buffs, (int)i + 1);
            BuffDef def = BuffCatalog.GetBuffDef(i);
            if (def && !def.canStack && buffs[(int)i] > 0) return;
            buffs[(int)i]++;
            statsDirty = true;
        }
        public void RemoveBuff(BuffDef def) { if (def) RemoveBuff(def.buffIndex); }
        public void RemoveBuff(BuffIndex i)
        {
            if (i < 0 || (int)i >= buffs.Length || buffs[(int)i] == 0) return;
            buffs[(int)i]--;
            statsDirty = true;
        }
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            for (int k = 0; k < timedBuffs.Count; k++)
            {
                if (timedBuffs[k].buff != def.buffIndex || def.canStack) continue;
                TimedBuff t = timedBuffs[k];
                t.timer = Mathf.Max(t.timer, duration);
                timedBuffs[k] = t;
                return;
            }
            AddBuff(def);
            timedBuffs.Add(new TimedBuff { buff = def.buffIndex, timer = duration });
        }
    }

    public class HealthComponent : NetworkBehaviour
    {
        public float health = -1f, shield, barrier;
        public float Networkhealth { get { return health; } set { health = value; } }
        public bool godMode;
        public GameObject lastHitAttacker;
        public float lastHitTime;
        bool m_Alive = true;
        public CharacterBody body { get; private set; }
        public bool alive { get { return m_Alive; } }
        public float fullHealth { get { return body ? body.maxHealth : 100f; } }
        public float fullShield { get { return body ? body.maxShield : 0f; } }
        public float fullBarrier { get { return fullCombinedHealth; } }
        public float fullCombinedHealth { get { return fullHealth + fullShield; } }
        public float combinedHealth { get { return health + shield + barrier; } }
        public float combinedHealthFraction { get { return combinedHealth / Mathf.Max(1f, fullCombinedHealth); } }

        void Awake() { body = GetComponent<CharacterBody>(); }
        void Start() { if (health < 0f && body) health = body.maxHealth; }
        /// <summary>
        /// Only barrier decay and health regen run here, so shield never refills, unlike the game,
        /// where shield recharges after a while without damage.
        /// </summary>
        void FixedUpdate()
        {
            if (!m_Alive) return;
            if (barrier > 0f) barrier = Mathf.Max(0f, barrier - fullBarrier / 30f * Time.fixedDeltaTime);
            if (body && body.regen > 0f && health < fullHealth) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        /// <summary>
        /// This stub takes damage wherever it is called, while the game's TakeDamage logs a warning
        /// and returns when NetworkServer is not active.
        /// </summary>
        public void TakeDamage(DamageInfo damageInfo) { On.RoR2.HealthComponent.CallTakeDamage(this, damageInfo, TakeDamageCore); }

        void TakeDamageCore(HealthComponent self, DamageInfo damageInfo)
        {
            if (!m_Alive || godMode) return;
            if (body && (body.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || body.HasBuff(RoR2Content.Buffs.Immune)))
            {
                damageInfo.rejected = true;
                return;
            }
            float before = combinedHealth;
            float amount = damageInfo.damage;
            if (damageInfo.crit) amount *= 2f;
            if (body && (damageInfo.damageType.damageType & DamageType.BypassArmor) == 0)
            {
                float armor = body.armor;
                amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            float left = amount;
            float fromBarrier = Mathf.Min(barrier, left); barrier -= fromBarrier; left -= fromBarrier;
            float fromShield = Mathf.Min(shield, left); shield -= fromShield; left -= fromShield;
            health -= left;
            if ((damageInfo.damageType.damageType & DamageType.NonLethal) != 0 && health < 1f) health = Mathf.Min(1f, health + left);
            lastHitAttacker = damageInfo.attacker;
            lastHitTime = Time.time;
            if (damageInfo.force != Vector3.zero) TakeDamageForce(damageInfo, false, false);
            var report = new DamageReport(damageInfo, this, amount, before);
            GlobalEventManager.RaiseDamage(report);
            if (health <= 0f) Die(report);
        }

        void Die(DamageReport report)
        {
            health = 0f;
            m_Alive = false;
            CharacterDeathBehavior death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            GlobalEventManager.RaiseDeath(report);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default(DamageTypeCombo))
        {
            if (!m_Alive) return;
            var info = new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damageType = damageType, damage = combinedHealth };
            health = 0f; shield = 0f; barrier = 0f;
            Die(new DamageReport(info, this, info.damage, info.damage));
        }

        public void TakeDamageForce(DamageInfo damageInfo, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            TakeDamageForce(damageInfo.force, alwaysApply, disableAirControlUntilCollision);
        }
        public void TakeDamageForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (body && body.characterMotor) body.characterMotor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
            else if (body && body.rigidbody) body.rigidbody.velocity += force / Mathf.Max(1f, body.rigidbody.mass);
        }
        public void AddBarrier(float value) { if (m_Alive) barrier = Mathf.Min(fullBarrier, barrier + value); }
    }

    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool isBoss;
        public Loadout loadout = new Loadout();
        CharacterBody body;
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }
        static readonly List<CharacterMaster> instances = new List<CharacterMaster>();
        public static IReadOnlyList<CharacterMaster> readOnlyInstancesList { get { return instances; } }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        void Awake()
        {
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
        }

        public CharacterBody GetBody() { return body; }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            // A player's master takes the loadout chosen in its user's profile.
            NetworkUser user = playerCharacterMasterController ? playerCharacterMasterController.networkUser : null;
            if (user && user.localUser != null && user.localUser.userProfile != null) user.localUser.userProfile.loadout.Copy(loadout);
            GameObject go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
            NetworkServer.Spawn(go);
            body.RecalculateStats();
            if (body.healthComponent) body.healthComponent.health = body.maxHealth;
            if (playerCharacterMasterController) playerCharacterMasterController.OnBodySpawned(body);
            foreach (var ai in GetComponents<CharacterAI.BaseAI>()) ai.body = body;
            return body;
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public NetworkUser networkUser;
        public CharacterMaster master { get; private set; }
        CharacterBody body;
        InputBankTest bodyInputs;
        ExtraSkillSlots.ExtraInputBankTest extraInputs;

        void Awake() { master = GetComponent<CharacterMaster>(); }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        internal void OnBodySpawned(CharacterBody b)
        {
            body = b;
            bodyInputs = b.inputBank;
            extraInputs = b.GetComponent<ExtraSkillSlots.ExtraInputBankTest>() ?? b.gameObject.AddComponent<ExtraSkillSlots.ExtraInputBankTest>();
            if (networkUser && networkUser.localUser != null) networkUser.localUser.cachedBody = b;
            if (b.networkIdentity) b.networkIdentity.hasAuthority = true;
        }

        internal static bool CanSendBodyInput(NetworkUser networkUser, out LocalUser localUser, out Rewired.Player inputPlayer,
            out CameraRigController cameraRigController, out bool onlyAllowMovement)
        {
            localUser = networkUser ? networkUser.localUser : null;
            inputPlayer = localUser != null ? localUser.inputPlayer : null;
            cameraRigController = localUser != null ? localUser.cameraRigController : null;
            onlyAllowMovement = false;
            if (localUser == null || localUser.isUIFocused || PauseManager.isPaused) return false;
            return true;
        }

        // The player's keys become the body's inputs each fixed step, through the profile's
        // keyboard map (keys to actions) and the camera's aim.
        void FixedUpdate()
        {
            if (!body || !bodyInputs) return;
            if (!CanSendBodyInput(networkUser, out LocalUser lu, out Rewired.Player player, out CameraRigController cam, out bool movementOnly))
            {
                bodyInputs.skill1.PushState(false); bodyInputs.skill2.PushState(false); bodyInputs.skill3.PushState(false);
                bodyInputs.skill4.PushState(false); bodyInputs.jump.PushState(false); bodyInputs.sprint.PushState(false);
                bodyInputs.moveVector = Vector3.zero;
                return;
            }
            Quaternion view = cam ? cam.aimRotation : Quaternion.LookRotation(bodyInputs.aimDirection);
            Vector3 fwd = view * Vector3.forward;
            Vector3 flat = new Vector3(fwd.x, 0f, fwd.z);
            flat = flat.sqrMagnitude > 1e-6f ? flat.normalized : Vector3.forward;
            Vector3 right = Vector3.Cross(Vector3.up, flat);
            float x = player.GetAxis(RewiredConsts.Action.MoveHorizontal), y = player.GetAxis(RewiredConsts.Action.MoveVertical);
            Vector3 move = flat * y + right * x;
            bodyInputs.moveVector = move.sqrMagnitude > 1f ? move.normalized : move;
            bodyInputs.aimDirection = fwd;
            bodyInputs.skill1.PushState(player.GetButton(RewiredConsts.Action.PrimarySkill));
            bodyInputs.skill2.PushState(player.GetButton(RewiredConsts.Action.SecondarySkill));
            bodyInputs.skill3.PushState(player.GetButton(RewiredConsts.Action.UtilitySkill));
            bodyInputs.skill4.PushState(player.GetButton(RewiredConsts.Action.SpecialSkill));
            bodyInputs.jump.PushState(player.GetButton(RewiredConsts.Action.Jump));
            bodyInputs.sprint.PushState(player.GetButton(RewiredConsts.Action.Sprint));
            if (extraInputs)
            {
                extraInputs.extraSkill1.PushState(player.GetButton(ExtraSkillSlots.RewiredAction.FirstExtraSkill.ActionId));
                extraInputs.extraSkill2.PushState(player.GetButton(ExtraSkillSlots.RewiredAction.SecondExtraSkill.ActionId));
                extraInputs.extraSkill3.PushState(player.GetButton(ExtraSkillSlots.RewiredAction.ThirdExtraSkill.ActionId));
                extraInputs.extraSkill4.PushState(player.GetButton(ExtraSkillSlots.RewiredAction.FourthExtraSkill.ActionId));
            }
        }
    }

    /// <summary>The game's stock action ids for the keyboard map.</summary>
    public static class RewiredConsts
    {
        public static class Action
        {
            public const int MoveHorizontal = 0, MoveVertical = 1, Jump = 4, Sprint = 18,
                PrimarySkill = 7, SecondarySkill = 8, UtilitySkill = 9, SpecialSkill = 10;
        }
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>
    /// This stub only picks a target and never moves the body or presses a skill, while the game's
    /// BaseAI drives the body's inputs through its skill drivers.
    /// </summary>
    public class BaseAI : MonoBehaviour
    {
        public class Target
        {
            public GameObject gameObject;
            public CharacterBody characterBody;
            public HealthComponent healthComponent;
            public HurtBox bestHurtBox;
            public void Set(GameObject go)
            {
                gameObject = go;
                characterBody = go ? go.GetComponent<CharacterBody>() : null;
                healthComponent = characterBody ? characterBody.healthComponent : null;
                bestHurtBox = characterBody ? characterBody.mainHurtBox : null;
            }
        }
        public Target currentEnemy = new Target();
        public CharacterBody body;
        public CharacterMaster master { get; private set; }
        public float enemyAttentionDuration = 5f, enemyAttention;
        public float fullVision = 60f;
        void Awake() { master = GetComponent<CharacterMaster>(); }

        // Picks the nearest enemy of another team when it has none.
        void FixedUpdate()
        {
            enemyAttention -= Time.fixedDeltaTime;
            if (!body || !body.healthComponent || !body.healthComponent.alive) return;
            if (currentEnemy.gameObject && currentEnemy.healthComponent && currentEnemy.healthComponent.alive && enemyAttention > 0f) return;
            CharacterBody best = null;
            float bestDist = fullVision * fullVision;
            for (TeamIndex t = 0; t < TeamIndex.Count; t++)
            {
                if (body.teamComponent && t == body.teamComponent.teamIndex) continue;
                foreach (TeamComponent tc in TeamComponent.GetTeamMembers(t))
                {
                    if (!tc || !tc.body || !tc.body.healthComponent || !tc.body.healthComponent.alive) continue;
                    float d = (tc.body.corePosition - body.corePosition).sqrMagnitude;
                    if (d < bestDist) { bestDist = d; best = tc.body; }
                }
            }
            if (best && currentEnemy.gameObject != best.gameObject)
            {
                currentEnemy.Set(best.gameObject);
                enemyAttention = enemyAttentionDuration;
            }
        }
    }
}
