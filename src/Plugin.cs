/*
 * BepInEx entry point that builds the Pain survivor and registers it with the game. Awake binds
 * config, installs the mod's subsystems, then calls Build, which fills the static lists and
 * creates the body, display, master and survivor. The nested Provider copies all of these into a
 * ContentPack when the game collects content, so anything added to the lists after that copy is
 * not registered. Update forwards every frame to the key ticks. Logging depends on Log being set
 * first in Awake, and the stats read in Build depend on Tuning.Bind having already run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace PainMod
{
    /// <summary>
    /// NetworkCompatibility tells R2API that every player needs this exact mod version, since
    /// states with serialized fields such as PathDeploy need matching code on both ends.
    /// </summary>
    [BepInPlugin(Id, "Pain", Version)]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.sound")]
    [BepInDependency("com.KingEnderBrine.ExtraSkillSlots")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "garvedex.Pain";
        public const string Version = "0.9.0";
        public static Plugin Instance;
        /// <summary>
        /// Set at the start of Awake; static helpers such as PathKeys log through it, so it is null
        /// until then.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// These lists are filled during Build and by the Build methods it calls, then turned into
        /// arrays by Provider.
        /// </summary>
        public static readonly List<SkillDef> Skills = new List<SkillDef>();
        public static readonly List<SkillFamily> Families = new List<SkillFamily>();
        public static readonly List<GameObject> NetworkPrefabs = new List<GameObject>();
        public static readonly List<GameObject> Projectiles = new List<GameObject>();
        public static readonly List<BuffDef> Buffs = new List<BuffDef>();
        /// <summary>
        /// Each state class listed here goes into the content pack; a new state for the body, above
        /// all one that serializes fields like PathDeploy, needs an entry here too.
        /// </summary>
        public static readonly List<Type> StateTypes = new List<Type>
        {
            typeof(PainMain), typeof(PainDeath), typeof(Levitate), typeof(Taijutsu),
            typeof(ShinraCharge), typeof(ShinraRelease), typeof(BanshoCharge), typeof(BanshoRelease),
            typeof(PathCycle), typeof(PathDeploy), typeof(ChibakuCast), typeof(RevivalState)
        };

        /// <summary>
        /// Assigned in Build and registered by Provider; PathKeys.Blocked compares the local body's
        /// index against Body to recognise Pain.
        /// </summary>
        public static GameObject Body, Display, Master;
        public static SurvivorDef Survivor;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            // Bind comes first because Build reads the stat, jump and air-control values from
            // Tuning.
            Tuning.Bind(Config);
            Media.Load();
            Snd.Init();
            Inputs.Install();
            WallRun.Install();
            PainHud.Install();
            SharedVision.Install();
            Tumble.Install();
            gameObject.AddComponent<PainSelectionVoice>();
            Build();
            // The provider is added whenever the game gathers content providers, and it reads the
            // static lists at that point.
            ContentManager.collectContentPackProviders += add => add(new Provider());
            RecalculateStatsAPI.GetStatCoefficients += ComboSlow.Hook;
            Logger.LogInfo("PAIN_BUILD " + Version + " path=" + Info.Location);
            // These handlers run once the game has finished loading, which is why the ready log
            // can look up body and survivor indices there.
            RoR2Application.onLoad += CharVisual.InstallRules;
            RoR2Application.onLoad += Prewarm.Run;
            RoR2Application.onLoad += () => Logger.LogInfo("PAIN_READY body=" +
                BodyCatalog.FindBodyIndex(Body) + " skills=" + Skills.Count + " survivor=" + SurvivorCatalog.FindSurvivorIndex("Pain"));
            Revival.Install();
            PainDeathGuard.Install();
            PathActor.HookTrace();
        }

        void Update()
        {
            // Path keys are polled every rendered frame, because the key-down state lasts only one
            // frame.
            PathKeys.Tick();
            TestKeys.Tick();
        }

        static void Tokens()
        {
            LanguageAPI.Add("PAIN_NAME", "Pain");
            LanguageAPI.Add("PAIN_SUBTITLE", "Six Paths of Pain");
            LanguageAPI.Add("PAIN_DESCRIPTION",
                "Pain commands gravity and five other bodies. He does not chase the fight: he pulls it to him, holds it, and pushes it away." +
                "<color=#CCD3E0>\n\n< ! > Bansho Ten'in (Shift) tears an enemy out of the air and suspends it in front of you. Follow with M1 to impale it on a receiver, or M2 to blast it away." +
                "\n\n< ! > Shinra Tensei (M2) grows with the hold: a focused push, a repulsion wave, then a wall of force. Launched enemies crash into terrain and into each other." +
                "\n\n< ! > Hold Space in the air to levitate. Seventy metres above the ground, aiming down, a full Shinra Tensei flattens the battlefield." +
                "\n\n< ! > X picks a Path, C sends it in. Each Path has its own cooldown." +
                "\n\n< ! > Chibaku Tensei (R) builds a satellite from the battlefield. Press R again to crush it.</color>");
            LanguageAPI.Add("PAIN_OUTRO", "..and so he left, and the world knew pain.");
            LanguageAPI.Add("PAIN_FAIL", "..and so the Paths went still, their god silent in his chamber.");
            LanguageAPI.Add("PAIN_SKIN_DEFAULT", "Deva Path");
        }

        static void Build()
        {
            Tokens();
            Fx.Prepare();
            PainFx.Prepare();
            AirPushFx.Prepare();
            PushImpactFx.Prepare();
            CataFx.Prepare();
            PressureFront.Prepare();
            PressureFront.Prewarm();
            PainBuffs.Build();

            // Pain is built on a clone of the Commando body; CharVisual builds his model on it.
            Body = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"),
                "TellanixPainBody");
            CharacterBody body = Body.GetComponent<CharacterBody>();
            body.baseNameToken = "PAIN_NAME";
            body.subtitleNameToken = "PAIN_SUBTITLE";
            body.baseMaxHealth = Tuning.BaseHealth.Value;
            // Growth per level is a fixed share of the base value: with base health 100 each level
            // adds 30, and with base damage 12 each level adds 2.4.
            body.levelMaxHealth = Tuning.BaseHealth.Value * 0.3f;
            body.baseDamage = Tuning.BaseDamage.Value;
            body.levelDamage = Tuning.BaseDamage.Value * 0.2f;
            body.baseArmor = Tuning.BaseArmor.Value;
            body.baseRegen = 1f;
            body.levelRegen = 0.2f;
            body.baseMoveSpeed = Tuning.MoveSpeed.Value;
            body.sprintingSpeedMultiplier = Tuning.SprintMultiplier.Value;
            body.baseAcceleration = Tuning.Acceleration.Value;
            body.baseJumpPower = Tuning.JumpPower.Value;
            // At least one jump remains even if the config gives zero or less.
            body.baseJumpCount = Mathf.Max(1, Tuning.JumpCount.Value);
            body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
            body.bodyColor = new Color(0.92f, 0.45f, 0.2f);
            body.portraitIcon = Media.Icon("portrait").texture;
            Body.GetComponent<CharacterMotor>().airControl = Tuning.AirControl.Value;
            // Only the machine named Body gets PainMain as its main state; any other machine keeps
            // the state it had in the Commando clone.
            foreach (var sm in Body.GetComponents<EntityStateMachine>())
                if (sm.customName == "Body") sm.mainStateType = new SerializableEntityStateType(typeof(PainMain));
            Body.GetComponent<CharacterDeathBehavior>().deathState = new SerializableEntityStateType(typeof(PainDeath));
            Body.AddComponent<PainRemoteMotion>();
            Body.AddComponent<PainFlight>();
            Body.AddComponent<WallRun>();
            Body.AddComponent<SixPaths>();
            CharVisual.Build(Body.GetComponent<ModelLocator>().modelTransform.gameObject, false);
            SkillSetup.Build(Body);

            Display = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterDisplays/CommandoDisplay"),
                "PainDisplay", false);
            // If no CharacterModel is found, the visual is built on the display root itself.
            var displayModel = Display.GetComponentInChildren<CharacterModel>(true);
            CharVisual.Build(displayModel ? displayModel.gameObject : Display, true);
            // Animators on the display are switched off and lose their controllers, so the cloned
            // Commando animations cannot drive the new model.
            foreach (Animator a in Display.GetComponentsInChildren<Animator>(true))
            {
                a.enabled = false;
                a.runtimeAnimatorController = null;
            }
            // Sound components are matched by type name rather than by type, and DestroyImmediate
            // removes them from the clone at once.
            foreach (var c in Display.GetComponentsInChildren<Component>(true))
                if (c && (c.GetType().Name == "AkEvent" || c.GetType().Name == "AkAmbient" || c.GetType().Name == "PlaySoundOnEvent"))
                    UnityEngine.Object.DestroyImmediate(c);

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.name = "PainSurvivor";
            Survivor.cachedName = "Pain";
            Survivor.bodyPrefab = Body;
            Survivor.displayPrefab = Display;
            Survivor.displayNameToken = "PAIN_NAME";
            Survivor.descriptionToken = "PAIN_DESCRIPTION";
            Survivor.outroFlavorToken = "PAIN_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "PAIN_FAIL";
            // The survivor's selection colour follows the body colour set above.
            Survivor.primaryColor = body.bodyColor;
            Survivor.desiredSortPosition = 116f;

            // A clone of an existing monster master with its bodyPrefab swapped, so spawning this
            // master produces Pain's body.
            Master = PrefabAPI.InstantiateClone(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster"),
                "TellanixPainMonsterMaster");
            Master.GetComponent<CharacterMaster>().bodyPrefab = Body;

            // Runs inside Build, so whatever it adds to the shared lists is in place before
            // content loading.
            PathActors.Build();
            ChibakuEvent.Build();
        }

        sealed class Provider : IContentPackProvider
        {
            readonly ContentPack pack = new ContentPack();
            public string identifier { get { return Id; } }

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                // ContentPack.identifier has no public setter, so its non-public setter is found
                // and invoked through reflection.
                typeof(ContentPack).GetProperty("identifier").GetSetMethod(true).Invoke(pack, new object[] { Id });
                // Each list is copied with ToArray at this point, so later additions to the static
                // lists never reach the pack.
                pack.bodyPrefabs.Add(new GameObject[] { Body });
                pack.bodyPrefabs.Add(PathActors.GuardBodies.ToArray());
                pack.survivorDefs.Add(new SurvivorDef[] { Survivor });
                pack.masterPrefabs.Add(new GameObject[] { Master });
                pack.skillDefs.Add(Skills.ToArray());
                pack.skillFamilies.Add(Families.ToArray());
                pack.networkedObjectPrefabs.Add(NetworkPrefabs.ToArray());
                pack.projectilePrefabs.Add(Projectiles.ToArray());
                pack.buffDefs.Add(Buffs.ToArray());
                pack.effectDefs.Add(Fx.Effects.ToArray());
                pack.entityStateTypes.Add(StateTypes.ToArray());
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                // Copies the pack filled in LoadStaticContentAsync into the output the game
                // collects.
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                // There is nothing to finalize, so progress is reported as complete right away.
                args.ReportProgress(1f);
                yield break;
            }
        }
    }
}
