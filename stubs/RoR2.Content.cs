// Stand-in for the game's content loading (RoR2.ContentManagement), its catalogs, its
// application object (RoR2Application: content loading, then onLoad) and the game's own prefabs
// and assets asked for by path (LegacyResourcesAPI, Addressables), built plainly with the
// components the plug-in reads. A plain stand-in written for this project from its calls.
using System;
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class ProgressArgs
    {
        public float progress;
        public void ReportProgress(float value) { progress = value; }
    }
    public class LoadStaticContentAsyncArgs : ProgressArgs { }
    public class GetContentPackAsyncArgs : ProgressArgs
    {
        public ContentPack output;
    }
    public class FinalizeAsyncArgs : ProgressArgs { }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) { items.AddRange(assets); }
        public void CopyFrom(NamedAssetCollection<T> other) { items.Clear(); items.AddRange(other.items); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ContentPack
    {
        public string identifier { get; private set; }
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> projectilePrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<GameObject> networkedObjectPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EffectDef> effectDefs = new NamedAssetCollection<EffectDef>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.masterPrefabs.CopyFrom(src.masterPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.networkedObjectPrefabs.CopyFrom(src.networkedObjectPrefabs);
            dest.survivorDefs.CopyFrom(src.survivorDefs);
            dest.skillDefs.CopyFrom(src.skillDefs);
            dest.skillFamilies.CopyFrom(src.skillFamilies);
            dest.buffDefs.CopyFrom(src.buffDefs);
            dest.effectDefs.CopyFrom(src.effectDefs);
            dest.entityStateTypes.CopyFrom(src.entityStateTypes);
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;
        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();

        /// <summary>
        /// Runs a provider's routine, and every IEnumerator it yields, to the end within this one
        /// call without waiting for any frame. Yielded values that are not IEnumerator are passed
        /// over, so a yielded wait or AsyncOperation is never awaited. A Unity coroutine would
        /// instead pause at each yield until a later frame.
        /// </summary>
        static void Run(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) stack.Pop();
                else if (top.Current is IEnumerator inner) stack.Push(inner);
            }
        }

        /// <summary>The game's content loading: collect the providers, run their three steps to
        /// their ends, then build the catalogs from the packs (the game's own content first).</summary>
        internal static void LoadAll()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(p => providers.Add(p));
            allLoadedContentPacks.Clear();
            allLoadedContentPacks.Add(GamePrefabs.BaseContent());
            foreach (IContentPackProvider p in providers) Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (IContentPackProvider p in providers)
            {
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                Run(p.GenerateContentPackAsync(args));
                allLoadedContentPacks.Add(args.output);
            }
            foreach (IContentPackProvider p in providers) Run(p.FinalizeAsync(new FinalizeAsyncArgs()));

            var bodies = new List<GameObject>(); var masters = new List<GameObject>(); var survivors = new List<SurvivorDef>();
            var skills = new List<SkillDef>(); var families = new List<SkillFamily>(); var buffs = new List<BuffDef>();
            var effects = new List<EffectDef>(); var states = new List<Type>(); var networked = new List<GameObject>();
            foreach (ContentPack pack in allLoadedContentPacks)
            {
                bodies.AddRange(pack.bodyPrefabs); masters.AddRange(pack.masterPrefabs); survivors.AddRange(pack.survivorDefs);
                skills.AddRange(pack.skillDefs); families.AddRange(pack.skillFamilies); buffs.AddRange(pack.buffDefs);
                effects.AddRange(pack.effectDefs); states.AddRange(pack.entityStateTypes);
                networked.AddRange(pack.networkedObjectPrefabs); networked.AddRange(pack.projectilePrefabs);
            }
            BuffCatalog.SetBuffDefs(buffs);
            SkillCatalog.Set(skills, families);
            EntityStateCatalog.SetTypes(states);
            EffectCatalog.SetEffectDefs(effects);
            BodyCatalog.SetBodyPrefabs(bodies);
            MasterCatalog.SetMasterPrefabs(masters);
            SurvivorCatalog.SetSurvivorDefs(survivors);
            NetworkPrefabCatalog.prefabs.Clear();
            NetworkPrefabCatalog.prefabs.AddRange(networked);
        }
    }
}

namespace RoR2
{
    public enum SurvivorIndex { None = -1 }
    public enum EffectIndex { Invalid = -1 }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName;
        public GameObject bodyPrefab, displayPrefab;
        public string displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
        public SurvivorIndex survivorIndex = SurvivorIndex.None;
    }

    public static class BodyCatalog
    {
        static GameObject[] bodyPrefabs = new GameObject[0];
        static GenericSkill[][] skillSlots = new GenericSkill[0][];
        internal static void SetBodyPrefabs(List<GameObject> prefabs)
        {
            bodyPrefabs = prefabs.ToArray();
            skillSlots = new GenericSkill[bodyPrefabs.Length][];
            for (int i = 0; i < bodyPrefabs.Length; i++)
            {
                CharacterBody b = bodyPrefabs[i].GetComponent<CharacterBody>();
                if (b) b.bodyIndex = (BodyIndex)i;
                skillSlots[i] = bodyPrefabs[i].GetComponents<GenericSkill>();
            }
        }
        public static BodyIndex FindBodyIndex(GameObject bodyObject)
        {
            if (!bodyObject) return BodyIndex.None;
            CharacterBody b = bodyObject.GetComponent<CharacterBody>();
            if (b && b.bodyIndex != BodyIndex.None) return b.bodyIndex;
            return (BodyIndex)Array.IndexOf(bodyPrefabs, bodyObject);
        }
        public static GameObject GetBodyPrefab(BodyIndex i) { return i >= 0 && (int)i < bodyPrefabs.Length ? bodyPrefabs[(int)i] : null; }
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex i) { return i >= 0 && (int)i < skillSlots.Length ? skillSlots[(int)i] : new GenericSkill[0]; }
    }

    public static class MasterCatalog
    {
        static GameObject[] masterPrefabs = new GameObject[0];
        internal static void SetMasterPrefabs(List<GameObject> prefabs) { masterPrefabs = prefabs.ToArray(); }
    }

    public static class SurvivorCatalog
    {
        static SurvivorDef[] survivorDefs = new SurvivorDef[0];
        internal static void SetSurvivorDefs(List<SurvivorDef> defs)
        {
            survivorDefs = defs.ToArray();
            for (int i = 0; i < survivorDefs.Length; i++) survivorDefs[i].survivorIndex = (SurvivorIndex)i;
        }
        public static SurvivorIndex FindSurvivorIndex(string survivorName)
        {
            for (int i = 0; i < survivorDefs.Length; i++) if (survivorDefs[i].cachedName == survivorName) return (SurvivorIndex)i;
            return SurvivorIndex.None;
        }
        public static SurvivorDef GetSurvivorDef(SurvivorIndex i) { return i >= 0 && (int)i < survivorDefs.Length ? survivorDefs[(int)i] : null; }
    }

    internal static class NetworkPrefabCatalog
    {
        internal static readonly List<GameObject> prefabs = new List<GameObject>();
    }

    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance;
        public static event Action onLoad;
        public static bool loadFinished;

        // The game's start: its project gravity, its global event manager, content loading,
        // then onLoad.
        void Awake()
        {
            instance = this;
            DontDestroyOnLoad(gameObject);
            Physics.gravity = new Vector3(0f, -30f, 0f);
            gameObject.AddComponent<GlobalEventManager>();
            gameObject.AddComponent<Projectile.ProjectileManager>();
            ContentManager.LoadAll();
            loadFinished = true;
            onLoad?.Invoke();
        }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
    }

    public static class LegacyResourcesAPI
    {
        /// <summary>
        /// Only the last segment of the path is matched, and only the seven names in
        /// GamePrefabs.Get give an object. Any other path, or an object that is not a T, gives
        /// null, whereas the game looks the whole path up among its own assets.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object { return GamePrefabs.Get(path) as T; }
    }

    /// <summary>The game's own prefabs that the plug-in and its host ask for by path, made once
    /// and kept under an inactive holder so that they never run.</summary>
    internal static class GamePrefabs
    {
        static readonly Dictionary<string, UnityEngine.Object> cache = new Dictionary<string, UnityEngine.Object>();
        static GameObject holder;
        internal static ContentPack baseContent;

        internal static Transform Holder
        {
            get
            {
                if (!holder) { holder = new GameObject("GamePrefabs"); holder.SetActive(false); }
                return holder.transform;
            }
        }

        internal static UnityEngine.Object Get(string path)
        {
            if (cache.TryGetValue(path, out UnityEngine.Object o) && o) return o;
            string name = path.Substring(path.LastIndexOf('/') + 1);
            switch (name)
            {
                case "CommandoBody": o = Body(name, 110f, 12f, 7f, TeamIndex.Player, 0.5f, 1.82f, new[] { "Body", "Weapon" }); break;
                case "BeetleBody": o = Body(name, 80f, 12f, 6f, TeamIndex.Monster, 0.6f, 1.4f, new[] { "Body", "Weapon" }); break;
                case "CommandoDisplay": o = Display(name); break;
                case "MercMonsterMaster": o = Master(name, "CommandoBody", false); break;
                case "BeetleMaster": o = Master(name, "BeetleBody", false); break;
                case "PlayerMaster": o = Master(name, "CommandoBody", true); break;
                case "MissileProjectile": o = Projectile(name); break;
                default: return null;
            }
            cache[path] = o;
            return o;
        }

        internal static ContentPack BaseContent()
        {
            if (baseContent != null) return baseContent;
            baseContent = new ContentPack();
            baseContent.bodyPrefabs.Add(new[] { (GameObject)Get("Prefabs/CharacterBodies/CommandoBody"), (GameObject)Get("Prefabs/CharacterBodies/BeetleBody") });
            baseContent.masterPrefabs.Add(new[] { (GameObject)Get("Prefabs/CharacterMasters/BeetleMaster"), (GameObject)Get("Prefabs/CharacterMasters/PlayerMaster") });
            baseContent.projectilePrefabs.Add(new[] { (GameObject)Get("Prefabs/Projectiles/MissileProjectile") });
            baseContent.buffDefs.Add(new List<BuffDef>(RoR2Content.Buffs.All()).ToArray());
            baseContent.entityStateTypes.Add(new[] { typeof(Idle), typeof(GenericCharacterMain), typeof(GenericCharacterDeath) });
            return baseContent;
        }

        static GameObject Child(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static Material Mat(string name) { return new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = name }; }

        /// <summary>A character model: renderer, CharacterModel with its renderer infos, a
        /// ChildLocator, and one hurtbox on the entityPrecise layer.</summary>
        static GameObject Model(Transform parent, string name, float radius, float height, bool hurtboxes)
        {
            GameObject model = Child(parent, name, new Vector3(0f, -height * 0.5f, 0f));
            GameObject mesh = Child(model.transform, name + "Mesh", Vector3.zero);
            var smr = mesh.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = Mesh.Primitive(PrimitiveType.Capsule);
            smr.sharedMaterial = Mat("mat" + name);
            var cm = model.AddComponent<CharacterModel>();
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = smr.sharedMaterial } };
            cm.mainSkinnedMeshRenderer = smr;
            cm.itemDisplayRuleSet = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            cm.itemDisplayRuleSet.runtimeItemRuleGroups = new DisplayRuleGroup[4];
            cm.itemDisplayRuleSet.runtimeEquipmentRuleGroups = new DisplayRuleGroup[2];
            GameObject chest = Child(model.transform, "Chest", new Vector3(0f, height * 0.7f, 0f));
            GameObject head = Child(model.transform, "Head", new Vector3(0f, height * 0.9f, 0f));
            var cl = model.AddComponent<ChildLocator>();
            cl.transformPairs = new[] { new ChildLocator.NameTransformPair { name = "Chest", transform = chest.transform }, new ChildLocator.NameTransformPair { name = "Head", transform = head.transform } };
            model.AddComponent<Animator>();
            if (hurtboxes)
            {
                var group = model.AddComponent<HurtBoxGroup>();
                GameObject hb = Child(model.transform, "MainHurtbox", new Vector3(0f, height * 0.5f, 0f));
                hb.layer = LayerIndex.entityPrecise.intVal;
                var cap = hb.AddComponent<CapsuleCollider>();
                cap.radius = radius;
                cap.height = height;
                var box = hb.AddComponent<HurtBox>();
                box.hurtBoxGroup = group;
                box.isBullseye = true;
                box.indexInGroup = 0;
                group.hurtBoxes = new[] { box };
                group.mainHurtBox = box;
                group.bullseyeCount = 1;
            }
            return model;
        }

        static GameObject Body(string name, float health, float damage, float speed, TeamIndex team, float radius, float height, string[] machines)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Holder, false);
            go.layer = LayerIndex.body.intVal;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = radius;
            capsule.height = height;
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            go.AddComponent<NetworkIdentity>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            body.baseMaxHealth = health;
            body.levelMaxHealth = health * 0.3f;
            body.baseDamage = damage;
            body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = speed;
            body.baseJumpPower = 15f;
            body.hullClassification = HullClassification.Human;
            var hc = go.AddComponent<HealthComponent>();
            var kcm = go.AddComponent<KinematicCharacterMotor>();
            kcm.Capsule = capsule;
            kcm.CapsuleRadius = radius;
            kcm.CapsuleHeight = height;
            var motor = go.AddComponent<CharacterMotor>();
            motor.Motor = kcm;
            motor.capsuleCollider = capsule;
            go.AddComponent<InputBankTest>();
            go.AddComponent<CharacterDirection>();
            var team_ = go.AddComponent<TeamComponent>();
            team_.teamIndex = team;
            GameObject modelBase = Child(go.transform, "ModelBase", Vector3.zero);
            GameObject model = Model(modelBase.transform, "mdl" + name.Replace("Body", ""), radius, height, true);
            var ml = go.AddComponent<ModelLocator>();
            ml.modelTransform = model.transform;
            ml.modelBaseTransform = modelBase.transform;
            model.GetComponentInChildren<HurtBox>(true).healthComponent = hc;
            body.coreTransform = Child(go.transform, "Center", Vector3.zero).transform;
            body.aimOriginTransform = Child(go.transform, "AimOrigin", new Vector3(0f, height * 0.3f, 0f)).transform;
            go.GetComponent<CharacterDirection>().targetTransform = modelBase.transform;

            var esms = new List<EntityStateMachine>();
            foreach (string m in machines)
            {
                var esm = go.AddComponent<EntityStateMachine>();
                esm.customName = m;
                Type main = m == "Body" ? typeof(GenericCharacterMain) : typeof(Idle);
                // The game's bodies start in a spawn state that hands over to the main state; the
                // stand-in has none, so the Body machine starts in its main state.
                if (m != "Body") esm.initialStateType = new SerializableEntityStateType(main);
                esm.mainStateType = new SerializableEntityStateType(main);
                esms.Add(esm);
            }
            go.AddComponent<NetworkStateMachine>().stateMachines = esms.ToArray();
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = esms[0];
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = esms.GetRange(1, esms.Count - 1).ToArray();
            var hurt = go.AddComponent<SetStateOnHurt>();
            hurt.targetStateMachine = esms[0];
            hurt.idleStateMachine = esms.GetRange(1, esms.Count - 1).ToArray();

            var loc = go.AddComponent<SkillLocator>();
            loc.primary = go.AddComponent<GenericSkill>();
            loc.secondary = go.AddComponent<GenericSkill>();
            loc.utility = go.AddComponent<GenericSkill>();
            loc.special = go.AddComponent<GenericSkill>();
            return go;
        }

        static GameObject Display(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Holder, false);
            Model(go.transform, "mdlCommandoDisplay", 0.5f, 1.82f, false);
            return go;
        }

        static GameObject Master(string name, string body, bool player)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Holder, false);
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = (GameObject)Get("Prefabs/CharacterBodies/" + body);
            master.teamIndex = player ? TeamIndex.Player : TeamIndex.Monster;
            if (player) go.AddComponent<PlayerCharacterMasterController>();
            else go.AddComponent<CharacterAI.BaseAI>();
            return go;
        }

        static GameObject Projectile(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Holder, false);
            go.layer = LayerIndex.projectile.intVal;
            go.AddComponent<NetworkIdentity>();
            go.AddComponent<SphereCollider>().radius = 0.3f;
            var rb = go.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            go.AddComponent<TeamFilter>();
            go.AddComponent<Projectile.ProjectileController>();
            go.AddComponent<Projectile.ProjectileDamage>();
            go.AddComponent<Projectile.ProjectileSimple>();
            return go;
        }
    }

    public class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask { get { return intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0; } }
        LayerIndex(int i) { intVal = i; }
        public static readonly LayerIndex defaultLayer = new LayerIndex(0);
        public static readonly LayerIndex debris = new LayerIndex(9);
        public static readonly LayerIndex world = new LayerIndex(11);
        public static readonly LayerIndex projectile = new LayerIndex(12);
        public static readonly LayerIndex collideWithCharacterHullOnly = new LayerIndex(13);
        public static readonly LayerIndex entityPrecise = new LayerIndex(14);
        public static readonly LayerIndex body = new LayerIndex(17);
    }

    [Serializable]
    public struct Wave
    {
        public float amplitude, frequency;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            object result = null;
            if (typeof(T) == typeof(Material)) result = new Material(Shader.Find(key.ToString())) { name = key.ToString() };
            else if (typeof(T) == typeof(GameObject)) result = RoR2.GamePrefabs.Get(key.ToString());
            return new AsyncOperationHandle<T>((T)result);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        readonly T result;
        public AsyncOperationHandle(T result) { this.result = result; }
        /// <summary>
        /// Returns the result stored at construction at once. The handle has no status, no
        /// completion event and no way to fail, unlike the Addressables handle, whose
        /// WaitForCompletion blocks until loading ends.
        /// </summary>
        public T WaitForCompletion() { return result; }
    }
}
