// Stand-in for the rest of the game's runtime that the plug-in calls (namespace RoR2 and
// RoR2.Projectile, RoR2.Navigation): effects, shakes, Util, projectiles, local users, network
// users and profiles, loadouts, skins, the camera rig, the stage's SceneInfo and node graph,
// pause and the lobby. A plain stand-in written for this project from the plug-in's calls;
// nothing draws, plays or goes over a network.
using System;
using System.Collections.Generic;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Supplies the game-side types the plug-in calls, mostly as plain data holders with a few
    /// working behaviours. Effects and projectiles are instantiated from prefabs, with the caller's
    /// data copied onto their components. A projectile moves by sphere casts and stops at the
    /// nearest world or other-team hit. The camera rig sits behind its target body and takes its
    /// aim from its own rotation, and several classes keep static instance lists that fill on
    /// enable and empty on disable.
    /// </summary>
    public class EffectData
    {
        public Vector3 origin, start;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f, genericFloat;
        public uint genericUInt;
        public Color32 color = new Color32(255, 255, 255, 255);
        public GameObject rootObject;
        public EffectData Clone() { return (EffectData)MemberwiseClone(); }
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectIndex index = EffectIndex.Invalid;
        public EffectComponent prefabEffectComponent { get; private set; }
        public VFXAttributes prefabVfxAttributes { get; private set; }
        public EffectDef() { }
        public EffectDef(GameObject prefab)
        {
            this.prefab = prefab;
            prefabEffectComponent = prefab ? prefab.GetComponent<EffectComponent>() : null;
            prefabVfxAttributes = prefab ? prefab.GetComponent<VFXAttributes>() : null;
        }
    }

    public static class EffectCatalog
    {
        static EffectDef[] defs = new EffectDef[0];
        internal static void SetEffectDefs(List<EffectDef> all)
        {
            defs = all.ToArray();
            for (int i = 0; i < defs.Length; i++)
            {
                defs[i].index = (EffectIndex)i;
                if (defs[i].prefabEffectComponent) defs[i].prefabEffectComponent.effectIndex = (EffectIndex)i;
            }
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public EffectIndex effectIndex = EffectIndex.Invalid;
        public EffectData effectData;
        public bool parentToReferencedTransform, applyScale;
    }

    public class VFXAttributes : MonoBehaviour
    {
        public enum VFXPriority { Low, Medium, Always }
        public VFXPriority vfxPriority;
        public bool DoNotPool;
    }

    public static class EffectManager
    {
        /// <summary>Instantiates the effect prefab at the data's origin, with its data set on the
        /// EffectComponent before Start. The host is the only peer, so transmit changes nothing.</summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            if (!effectPrefab || effectData == null) return;
            GameObject go = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
            EffectComponent ec = go.GetComponent<EffectComponent>();
            if (ec)
            {
                ec.effectData = effectData.Clone();
                if (ec.applyScale) go.transform.localScale = Vector3.one * effectData.scale;
                if (ec.parentToReferencedTransform && effectData.rootObject) go.transform.SetParent(effectData.rootObject.transform, true);
            }
        }
    }

    public class ShakeEmitter : MonoBehaviour
    {
        public static readonly List<ShakeEmitter> instances = new List<ShakeEmitter>();
        public bool amplitudeTimeDecay = true;
        public Wave wave;
        public float duration, radius;
        float started;
        void OnEnable() { instances.Add(this); started = Time.time; }
        void OnDisable() { instances.Remove(this); }
        void Update() { if (Time.time - started > duration) Destroy(gameObject); }
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var s = go.AddComponent<ShakeEmitter>();
            s.wave = wave;
            s.duration = duration;
            s.radius = radius;
            s.amplitudeTimeDecay = amplitudeTimeDecay;
            return s;
        }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) { return AkSoundEngine.PostEvent(soundString, gameObject); }
        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > 1e-8f ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }
        /// <summary>
        /// The master argument is ignored here, so the roll uses percentChance alone; in the game,
        /// the master's luck changes the result.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null)
        {
            return percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
        }
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) { return ClientScene.FindLocalObject(networkInstanceId); }
    }

    public static class InstanceTracker
    {
        static readonly Dictionary<Type, System.Collections.IList> lists = new Dictionary<Type, System.Collections.IList>();
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour
        {
            if (!lists.TryGetValue(typeof(T), out var l)) lists[typeof(T)] = l = new List<T>();
            return (List<T>)l;
        }
        public static void Add<T>(T instance) where T : MonoBehaviour { GetInstancesList<T>().Add(instance); }
        public static void Remove<T>(T instance) where T : MonoBehaviour { GetInstancesList<T>().Remove(instance); }
    }

    public class UserProfile
    {
        public string fileName;
        public Rewired.KeyboardMap keyboardMap = DefaultKeyboardMap();
        public Loadout loadout = new Loadout();
        public int saveRequests;
        /// <summary>
        /// Only a counter goes up and nothing is written anywhere, whereas the game's profile
        /// queues an actual save.
        /// </summary>
        public void RequestEventualSave() { saveRequests++; }

        // The game's stock keys, and ExtraSkillSlots' four extra actions on keys 1 to 4.
        static Rewired.KeyboardMap DefaultKeyboardMap()
        {
            var map = new Rewired.KeyboardMap();
            void Bind(int action, KeyCode key, Rewired.Pole pole = Rewired.Pole.Positive)
            {
                map.CreateElementMap(action, pole, key, Rewired.ModifierKeyFlags.None);
            }
            Bind(RewiredConsts.Action.PrimarySkill, KeyCode.Mouse0);
            Bind(RewiredConsts.Action.SecondarySkill, KeyCode.Mouse1);
            Bind(RewiredConsts.Action.UtilitySkill, KeyCode.LeftShift);
            Bind(RewiredConsts.Action.SpecialSkill, KeyCode.R);
            Bind(RewiredConsts.Action.Jump, KeyCode.Space);
            Bind(RewiredConsts.Action.Sprint, KeyCode.LeftControl);
            Bind(RewiredConsts.Action.MoveVertical, KeyCode.W);
            Bind(RewiredConsts.Action.MoveVertical, KeyCode.S, Rewired.Pole.Negative);
            Bind(RewiredConsts.Action.MoveHorizontal, KeyCode.D);
            Bind(RewiredConsts.Action.MoveHorizontal, KeyCode.A, Rewired.Pole.Negative);
            foreach (ExtraSkillSlots.RewiredAction a in ExtraSkillSlots.RewiredAction.All)
                Bind(a.ActionId, (KeyCode)a.DefaultKeyboardKey);
            return map;
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile;
        public Rewired.Player inputPlayer;
        public NetworkUser currentNetworkUser;
        public CameraRigController cameraRigController;
        public CharacterBody cachedBody;
        public bool isUIFocused;
        public MPEventSystem eventSystem;
        public int id;

        public void ApplyUserProfileBindingsToRewiredPlayer() { On.RoR2.LocalUser.CallApplyUserProfileBindingsToRewiredPlayer(this, Apply); }
        void Apply(LocalUser self) { if (inputPlayer != null && userProfile != null) inputPlayer.keyboardMap = userProfile.keyboardMap; }
    }

    public class MPEventSystem : MonoBehaviour
    {
        public bool isCursorVisible;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static IReadOnlyList<LocalUser> readOnlyLocalUsersList { get { return users; } }
        public static LocalUser GetFirstLocalUser() { return users.Count > 0 ? users[0] : null; }

        /// <summary>Signs a profile in as a local user: a Rewired player reading the keyboard
        /// through the profile's keyboard map, with the profile's bindings applied.</summary>
        public static LocalUser AddUser(UserProfile userProfile)
        {
            var lu = new LocalUser { userProfile = userProfile, id = users.Count + 1, inputPlayer = new Rewired.Player() };
            users.Add(lu);
            lu.ApplyUserProfileBindingsToRewiredPlayer();
            return lu;
        }
        public static void ClearUsers() { users.Clear(); }
    }

    public class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static IReadOnlyList<NetworkUser> readOnlyInstancesList { get { return instances; } }
        public LocalUser localUser;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        public bool isLocalPlayer { get { return localUser != null; } }
        void OnEnable() { instances.Add(this); if (localUser != null) localUser.currentNetworkUser = this; }
        void OnDisable() { instances.Remove(this); }
    }

    public class Loadout
    {
        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public class BodyLoadoutManager
        {
            readonly Dictionary<BodyIndex, uint[]> skills = new Dictionary<BodyIndex, uint[]>();
            readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                return skills.TryGetValue(bodyIndex, out uint[] v) && skillSlot >= 0 && skillSlot < v.Length ? v[skillSlot] : 0u;
            }
            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint variant)
            {
                int count = Math.Max(skillSlot + 1, BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex).Length);
                if (!skills.TryGetValue(bodyIndex, out uint[] v) || v.Length < count)
                {
                    var grown = new uint[count];
                    if (v != null) Array.Copy(v, grown, v.Length);
                    skills[bodyIndex] = v = grown;
                }
                v[skillSlot] = variant;
            }
            public uint GetSkinIndex(BodyIndex bodyIndex) { return skins.TryGetValue(bodyIndex, out uint s) ? s : 0u; }
        }
        public void Copy(Loadout dest)
        {
            // Dest ends up holding this loadout's own manager, so later skill changes to either
            // loadout show in both; the game's Loadout.Copy copies the values into the target
            // instead.
            dest.bodyLoadoutManager = bodyLoadoutManager;
        }
    }

    public class SkinDef : ScriptableObject
    {
        /// <summary>
        /// These replacement structs are empty in this stub, whereas the game's versions carry
        /// fields, such as the object and activation flag of a GameObjectActivation.
        /// </summary>
        [Serializable] public struct GameObjectActivation { }
        [Serializable] public struct MeshReplacement { }
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }
        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex = -1;
    }

    public class ModelPanelParameters : MonoBehaviour
    {
        public Transform focusPointTransform, cameraPositionTransform;
        public Quaternion modelRotation = Quaternion.identity;
        public float minDistance = 1f, maxDistance = 10f;
    }

    /// <summary>The local player's camera: it follows its target body from behind and above,
    /// and its aim (aimRotation) gives the player's aim direction. A host or test sets the aim
    /// through the rig's rotation.</summary>
    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static IReadOnlyList<CameraRigController> readOnlyInstancesList { get { return instances; } }
        public Camera sceneCam;
        public GameObject target;
        public LocalUser localUserViewer;
        public UI.HUD hud;
        public CameraModes.CameraModeBase cameraMode = CameraModes.CameraModePlayerBasic.playerBasic;
        public Quaternion aimRotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public CharacterBody targetBody { get { return target ? target.GetComponent<CharacterBody>() : null; } }
        void Awake()
        {
            if (!sceneCam) sceneCam = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>();
            sceneCam.tag = "MainCamera";
        }
        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        void Start()
        {
            if (hud) return;
            hud = new GameObject("HUD").AddComponent<UI.HUD>();
            hud.localUserViewer = localUserViewer;
        }
        void LateUpdate()
        {
            if (localUserViewer != null)
            {
                localUserViewer.cameraRigController = this;
                if (!target && localUserViewer.cachedBody) target = localUserViewer.cachedBody.gameObject;
            }
            CharacterBody b = targetBody;
            if (!b) return;
            Vector3 pivot = b.corePosition + Vector3.up * 1f;
            transform.position = pivot - aimRotation * Vector3.forward * 6f;
        }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public NodeGraph groundNodes;
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public static class PauseManager
    {
        public static bool isPaused;
    }

    public class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance;
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive, teleporter, pickup, custom, unavailable }
        public Renderer targetRenderer;
        public HighlightColor highlightColor;
        public Color CustomColor;
        public float strength = 1f;
        public bool isOn;
        public readonly List<Renderer> targetRendererList = new List<Renderer>();
        public void SetTargetRendererList(List<Renderer> renderers)
        {
            targetRendererList.Clear();
            targetRendererList.AddRange(renderers);
        }
        public static readonly List<Highlight> readonlyHighlightList = new List<Highlight>();
        void OnEnable() { readonlyHighlightList.Add(this); }
        void OnDisable() { readonlyHighlightList.Remove(this); }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        public abstract object DebugGetInstanceData(CameraRigController cameraRigController);
    }

    /// <summary>The player's camera mode: its instance data steers the rig's aim.</summary>
    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();
        public class InstanceData
        {
            readonly CameraRigController rig;
            public InstanceData(CameraRigController rig) { this.rig = rig; }
            public void SetPitchYawFromLookVector(Vector3 lookVector)
            {
                if (rig && lookVector.sqrMagnitude > 1e-8f) rig.aimRotation = Quaternion.LookRotation(lookVector);
            }
        }
        public override object DebugGetInstanceData(CameraRigController cameraRigController) { return new InstanceData(cameraRigController); }
    }
}

namespace RoR2.Navigation
{

    /// <summary>A stage's node graph: nodes the stage sets, each a position.</summary>
    public class NodeGraph : ScriptableObject
    {
        [Serializable]
        public struct NodeIndex
        {
            public int nodeIndex;
            public NodeIndex(int i) { nodeIndex = i; }
            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public static bool operator ==(NodeIndex a, NodeIndex b) { return a.nodeIndex == b.nodeIndex; }
            public static bool operator !=(NodeIndex a, NodeIndex b) { return a.nodeIndex != b.nodeIndex; }
            public override bool Equals(object o) { return o is NodeIndex n && n.nodeIndex == nodeIndex; }
            public override int GetHashCode() { return nodeIndex; }
        }
        [Serializable]
        public struct Node { public Vector3 position; }
        public Node[] nodes = new Node[0];

        public void SetNodes(IEnumerable<Vector3> positions)
        {
            var list = new List<Node>();
            foreach (Vector3 p in positions) list.Add(new Node { position = p });
            nodes = list.ToArray();
        }
        /// <summary>
        /// The hull argument is ignored here, so any node may be returned, whereas the game's graph
        /// skips nodes forbidden to that hull. A node counts only when it is strictly nearer than
        /// maxDistance. For example, maxDistance 5 gives a squared bound of 25, so a node at
        /// squared distance 25 is rejected and -1 (invalid) comes back.
        /// </summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance = float.PositiveInfinity)
        {
            int best = -1;
            float bestSq = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                float d = (nodes[i].position - position).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = i; }
            }
            return new NodeIndex(best);
        }
        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            position = Vector3.zero;
            if (nodeIndex.nodeIndex < 0 || nodeIndex.nodeIndex >= nodes.Length) return false;
            position = nodes[nodeIndex.nodeIndex].position;
            return true;
        }
    }
}

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance;
        void Awake() { instance = this; }

        /// <summary>Instantiates the projectile with its owner, target, team and damage.</summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            GameObject go = Instantiate(info.projectilePrefab, info.position, info.rotation);
            ProjectileController pc = go.GetComponent<ProjectileController>();
            if (pc)
            {
                pc.owner = info.owner;
                CharacterBody ob = info.owner ? info.owner.GetComponent<CharacterBody>() : null;
                if (pc.teamFilter && ob && ob.teamComponent) pc.teamFilter.teamIndex = ob.teamComponent.teamIndex;
            }
            ProjectileDamage pd = go.GetComponent<ProjectileDamage>();
            if (pd)
            {
                pd.damage = info.damage;
                pd.force = info.force;
                pd.crit = info.crit;
                pd.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) pd.damageType = info.damageTypeOverride.Value;
            }
            ProjectileTargetComponent tc = go.GetComponent<ProjectileTargetComponent>() ?? go.AddComponent<ProjectileTargetComponent>();
            tc.target = info.target ? info.target.transform : null;
            NetworkServer.Spawn(go);
        }
    }

    public class ProjectileController : NetworkBehaviour
    {
        public GameObject owner;
        public TeamFilter teamFilter;
        void Awake() { if (!teamFilter) teamFilter = GetComponent<TeamFilter>(); }
        void OnEnable() { InstanceTracker.Add(this); }
        void OnDisable() { InstanceTracker.Remove(this); }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage, force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileTargetComponent : MonoBehaviour
    {
        public Transform target;
    }

    /// <summary>Flies forward at its speed, toward its target when it has one, until it first
    /// touches the world or a hurtbox of another team: there it deals its damage as its owner and
    /// is destroyed.</summary>
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 25f, lifetime = 8f;
        float age;
        static readonly RaycastHit[] hits = new RaycastHit[32];
        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age > lifetime) { Destroy(gameObject); return; }
            ProjectileTargetComponent tc = GetComponent<ProjectileTargetComponent>();
            if (tc && tc.target)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(tc.target.position - transform.position), 360f * Time.fixedDeltaTime);
            Vector3 step = transform.forward * desiredForwardSpeed * Time.fixedDeltaTime;
            if (!Contact(step)) transform.position += step;
        }

        /// <summary>
        /// In this stub the projectile deals its own impact damage, whereas in the game, hitting
        /// and damaging are done by separate impact components on the projectile. Hits on hurtboxes
        /// with no health component or body, or on the shooter's team, are skipped. The nearest
        /// remaining hit, whether world or hurtbox, ends the flight, but damage is dealt only when
        /// that hit is a hurtbox.
        /// </summary>
        bool Contact(Vector3 step)
        {
            ProjectileController pc = GetComponent<ProjectileController>();
            SphereCollider sc = GetComponent<SphereCollider>();
            int n = Physics.SphereCastNonAlloc(transform.position, sc ? sc.radius : 0f, step, hits, step.magnitude,
                LayerIndex.world.mask | LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Ignore);
            int first = -1;
            HurtBox box = null;
            for (int i = 0; i < n; i++)
            {
                HurtBox hb = hits[i].collider.GetComponent<HurtBox>();
                if (hb && (!hb.healthComponent || !hb.healthComponent.body || pc && pc.teamFilter
                    && hb.healthComponent.body.teamComponent.teamIndex == pc.teamFilter.teamIndex)) continue;
                if (first < 0 || hits[i].distance < hits[first].distance) { first = i; box = hb; }
            }
            if (first < 0) return false;
            RaycastHit hit = hits[first];
            ProjectileDamage pd = GetComponent<ProjectileDamage>();
            if (box && pd)
                box.healthComponent.TakeDamage(new DamageInfo
                {
                    attacker = pc ? pc.owner : null, inflictor = gameObject, damage = pd.damage, crit = pd.crit,
                    force = step.normalized * pd.force, damageType = pd.damageType, damageColorIndex = pd.damageColorIndex,
                    position = hit.distance > 0f ? hit.point : transform.position,
                });
            Destroy(gameObject);
            return true;
        }
    }
}

// Namespaces that src/ names in using directives and takes nothing from: each holds one type so
// that the namespace exists.
namespace RoR2.Orbs { public class OrbManager : UnityEngine.MonoBehaviour { } }
namespace RoR2.Stats { public class StatSheet { } }
namespace HG { public static class ArrayUtils { } }
