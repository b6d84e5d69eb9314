/*
 * Replaces a survivor model's own renderers and animators with a separately instantiated rig under
 * a "presentation" pivot, and drives that rig every frame from the body's state. Build sets up the
 * model: it strips renderers, registers the rig's renderers and skins with the game's
 * CharacterModel, and remaps the ChildLocator to the rig's bones. Each LateUpdate first places and
 * turns the pivot, then picks one base clip in priority order: revival, one-shot Action, ride,
 * wall run, hover, the air state machine, then ground locomotion. Gesture sampling, hover leg
 * offsets, the receiver prop, cape taming and a fixed face pose are then written directly onto
 * bone transforms, so the order of those calls decides which layer wins. Display copies run a
 * separate intro, pose and idle chain, and while riding the pivot pose is stored in a static list
 * and re-applied from Camera.onPreCull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HG;
using R2API;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace PainMod
{
    /// <summary>Pain's presentation layer over the survivor body's model.
    /// Yaw is chosen here (Action.yaw + body heading) and, while riding, the
    /// presentation pose is re-asserted from a Camera.onPreCull hook so nothing
    /// that runs between LateUpdate and rendering can move it.</summary>
    [DefaultExecutionOrder(1000)]
    public sealed class CharVisual : MonoBehaviour
    {
        /// <summary>
        /// Cached remote-motion source for the body, filled only through the Motion property.
        /// </summary>
        PainRemoteMotion motion;
        /// <summary>
        /// Last jump serial already acted on; when the motion's JumpSerial differs, LateUpdate
        /// treats it as one fresh jump and copies the new value here.
        /// </summary>
        int seenJumpSerial;
        /// <summary>
        /// Set by Build; true for the character-select copy, which takes the lobby branch in
        /// InitRig and LateUpdate and never hovers.
        /// </summary>
        public bool isDisplay;
        /// <summary>
        /// Filled in Start from CharacterModel.body; when it is null the instance behaves like a
        /// display and only plays lobby clips.
        /// </summary>
        public CharacterBody body;
        /// <summary>
        /// Pivot parented to the model; its world rotation and position are rewritten every
        /// LateUpdate, and revival, hover and the ride pin all act on it.
        /// </summary>
        public Transform Presentation;
        /// <summary>
        /// Root of the instantiated rig under Presentation; sampling clips onto it can move it, so
        /// every sampling site saves and restores its local transform.
        /// </summary>
        public Transform Rig;
        WallRun wall;
        /// <summary>
        /// 0..1 weight of the wall-run placement, moving 8 per second, so a full blend in or out
        /// takes 0.125 s.
        /// </summary>
        float wallBlend;
        Vector3 wallPos;
        /// <summary>
        /// Smoothed distance of the body core from the wall's contact plane; when wallDistKnown is
        /// false the next wall frame takes the raw measurement instead of smoothing from a stale
        /// value.
        /// </summary>
        float wallDist;
        bool wallDistKnown;
        Quaternion wallRot = Quaternion.identity;
        public Animation Anim;
        /// <summary>
        /// One-shot clip that owns the base animation while non-null; ground, air and ride
        /// selection only run when it is null, and gestures are suppressed.
        /// </summary>
        public ActionPlay Action;
        /// <summary>
        /// Gesture layered over the base animation by ApplyGesture; cleared there when its age
        /// reaches its duration or its clip is missing.
        /// </summary>
        public Gesture Gest;
        /// <summary>
        /// Once set, LateUpdate returns right after Rigs.CheckRamp and the rig keeps its last pose.
        /// </summary>
        public bool Dying;
        /// <summary>
        /// Name of the clip last cross-faded to; most branches compare against it so a looping clip
        /// is not restarted every frame, and null forces the next PlayLoop to cross-fade.
        /// </summary>
        string current;
        /// <summary>
        /// Every transform under Rig, inactive ones and Rig itself included; its indices line up
        /// with upper, legs, cachePos, cacheRot, the snapshot arrays and a gesture's legPos and
        /// legRot.
        /// </summary>
        Transform[] bones;
        /// <summary>
        /// Maps a bone suffix to its transform; a failed search is stored as null, and since Bone
        /// only returns live hits, missing bones are searched for again on every call.
        /// </summary>
        readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();
        /// <summary>
        /// True for the spine bone and everything below it, since IsChildOf counts a transform as
        /// its own child.
        /// </summary>
        bool[] upper;
        /// <summary>
        /// True for either thigh and its descendants; a bone can be in both masks when the thighs
        /// hang under the spine.
        /// </summary>
        bool[] legs;
        /// <summary>
        /// Animated pose of each bone, captured in ApplyGesture before the gesture clip is sampled
        /// over it.
        /// </summary>
        Vector3[] cachePos;
        Quaternion[] cacheRot;
        /// <summary>
        /// How much of the gesture reaches the legs, 0..1, eased toward its target at LegsIn or
        /// LegsOut per second.
        /// </summary>
        float legWeight;
        /// <summary>
        /// Extra yaw in degrees on top of the body heading, chasing Action.yaw.
        /// </summary>
        float yawNow;
        /// <summary>
        /// Prepended to every suffix passed to Bone to form the full transform name searched for.
        /// </summary>
        public const string Prefix = "pea00t0 ";
        /// <summary>
        /// Skin definitions from the first non-display Build; later display builds reuse these same
        /// SkinDef objects.
        /// </summary>
        public static SkinDef[] SharedSkins;
        static int[] skinOrder;
        /// <summary>
        /// Skin index last passed to the log in FollowSkin, -1 until FollowSkin first runs.
        /// </summary>
        int shownSkin = -1;
        /// <summary>
        /// Empty item display rule set built by InstallRules; null until that succeeds.
        /// </summary>
        public static ItemDisplayRuleSet NoRules;

        /// <summary>
        /// Looks the motion source up again whenever the cached one is null or destroyed, so it
        /// recovers if the component appears after this one.
        /// </summary>
        PainRemoteMotion Motion
        {
            get
            {
                if (!motion) motion = PainRemoteMotion.For(body);
                return motion;
            }
        }

        public string Current => current;

        /// <summary>
        /// Lobby clip names; the chain runs LobbyIntro, then LobbyPose2, then loops LobbyIdle, with
        /// LobbyBlend seconds of cross-fade between them.
        /// </summary>
        public static string LobbyIntro = "ent0";
        public static string LobbyPose2 = "charsel11";
        public static string LobbyIdle = "charsel_nut0";
        public static float LobbyBlend = 0.25f;
        /// <summary>Jump (30fps): up cycle frames 03-21 in 0.42s, a second jump 06-21 in 0.36s,
        /// then dow0 for the fall.</summary>
        public static float UpStartF = 3f, UpEndF = 21f, UpTime = 0.42f;
        /// <summary>
        /// A second jump in the air plays jmp1 from frame 6 to 21 in 0.36 s, a speed of 15/30/0.36,
        /// about 1.39.
        /// </summary>
        public static float Up2StartF = 6f, Up2EndF = 21f, Up2Time = 0.36f;
        /// <summary>
        /// FallBlend is the cross-fade when a rise ends into the fall clip; WalkOffBlend is used
        /// when the body leaves the ground without any jump.
        /// </summary>
        public static float FallBlend = 0.25f, WalkOffBlend = 0.2f;
        /// <summary>
        /// Vertical-speed thresholds: a jump is inferred above CrestVy + 2 (4 by default), a rise
        /// is cut short below -CrestVy, and the landing clip needs a minimum air speed below
        /// HardLandVy (-9).
        /// </summary>
        public static float CrestVy = 2f, HardLandVy = -9f;

        /// <summary>Yaw of the character-select display, in degrees.</summary>
        public static float LobbyYaw = -12f;

        // ---------------------------------------------------------------- build

        public static CharVisual Find(CharacterBody b)
        {
            // Returns null when the body, its model locator or the model transform is missing.
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return null;
            return b.modelLocator.modelTransform.GetComponent<CharVisual>();
        }

        public Transform Bone(string suffix)
        {
            // A cached hit is returned only while the transform is alive; destroyed or null
            // entries fall through to a fresh linear scan.
            if (boneCache.TryGetValue(suffix, out Transform found) && found) return found;
            // Collects the rig's transforms on first use, including inactive children, when
            // InitRig has not run yet.
            if (bones == null) bones = Rig.GetComponentsInChildren<Transform>(true);
            string name = Prefix + suffix;
            found = null;
            foreach (Transform t in bones)
            {
                if (t.name == name) { found = t; break; }
            }
            // Stores the result even when it is null, replacing any dead entry.
            boneCache[suffix] = found;
            return found;
        }

        public Transform Mouth => Bone("mouth");
        public Transform HandR => Bone("r hand");

        /// <summary>
        /// Rebuilds everything derived from the rig; Build, Start and LateUpdate can each call it,
        /// and Rig must already be set.
        /// </summary>
        void InitRig()
        {
            // The rig's legacy Animation component; every clip lookup in this class goes through
            // it.
            Anim = Rig.GetComponent<Animation>();
            bones = Rig.GetComponentsInChildren<Transform>(true);
            // The bone array was just rebuilt, so entries from an earlier pass are dropped before
            // any lookups.
            boneCache.Clear();
            Transform spine = Bone("spine");
            Transform thighL = Bone("l thigh");
            Transform thighR = Bone("r thigh");
            // If the spine is missing every bone is false here, and ApplyGesture then weights all
            // bones by legWeight.
            upper = bones.Select(t => spine && t.IsChildOf(spine)).ToArray();
            // A bone is a leg bone when it lies under either thigh; a missing thigh simply
            // contributes nothing.
            legs = bones.Select(t => thighL && t.IsChildOf(thighL) || thighR && t.IsChildOf(thighR)).ToArray();
            cachePos = new Vector3[bones.Length];
            cacheRot = new Quaternion[bones.Length];
            // Resets clip and air state so the next PlayLoop or lobby clip cross-faded in starts
            // fresh rather than being skipped as already current.
            current = null;
            Action = null;
            air = AirSt.None;
            // Points the locator on this component's own object at the new rig's bones.
            RemapChildLocator(gameObject);
            // Both caches sample clips onto the rig and then put back what they need, so they run
            // before any clip is started here.
            CacheCapeIdle();
            CacheFace();
            // Displays and models without a body take the lobby chain instead of the idle loop.
            if (isDisplay || !body)
            {
                StartLobby();
                return;
            }
            // Bodies start on the idle loop at normal speed.
            PlayLoop("nut0", 1f);
        }

        public static CharVisual Build(GameObject model, bool display)
        {
            // Original renderers are destroyed at once so only the rig's renderers draw the
            // character.
            foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
                DestroyImmediate(r);
            // Animators are disabled rather than removed, so they stop driving the old skeleton.
            foreach (Animator animator in model.GetComponentsInChildren<Animator>(true))
                animator.enabled = false;

            // The component's Start runs InitRig again later and hooks the pre-cull pin.
            CharVisual visual = model.AddComponent<CharVisual>();
            visual.isDisplay = display;
            visual.Presentation = new GameObject("Pain presentation pivot").transform;
            visual.Presentation.SetParent(model.transform, false);
            // The rig is created under the pivot, so moving Presentation moves the whole visible
            // character.
            GameObject rig = Rigs.Instantiate(visual.Presentation, "P1");
            rig.SetActive(true);
            visual.Rig = rig.transform;
            visual.InitRig();

            if (display)
            {
                // Display copies get a small warm point light on the head bone, placed 0.55 in
                // front of the model and 0.08 above the head, with no shadows.
                Transform head = visual.Bone("head");
                if (head)
                {
                    var lightGo = new GameObject("Pain lobby face light");
                    lightGo.transform.SetParent(head, false);
                    lightGo.transform.position = head.position + model.transform.forward * 0.55f + Vector3.up * 0.08f;
                    Light light = lightGo.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.range = 1.3f;
                    light.intensity = 0.9f;
                    light.color = new Color(1f, 0.93f, 0.88f);
                    light.shadows = LightShadows.None;
                }
            }

            var characterModel = model.GetComponent<CharacterModel>();
            if (characterModel)
            {
                // Every renderer under the pivot is registered except mesh renderers whose names
                // start with "Pain kunai"; a skinned renderer with that prefix is still kept,
                // since only MeshRenderer is tested.
                List<CharacterModel.RendererInfo> infos = visual.Presentation.GetComponentsInChildren<Renderer>(true)
                    .Where(r => !(r is MeshRenderer) || !r.name.StartsWith("Pain kunai"))
                    .Select(r => new CharacterModel.RendererInfo
                    {
                        renderer = r,
                        defaultMaterial = r.sharedMaterial,
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false
                    })
                    .ToList();
                // Base renderer infos let the game's overlays and materials act on the rig instead
                // of the destroyed renderers.
                characterModel.baseRendererInfos = infos.ToArray();

                SkinDef[] skins;
                // A display built after a body reuses the body's skins; a display built first
                // makes its own set.
                if (display && SharedSkins != null)
                    skins = SharedSkins;
                else
                {
                    var list = new List<SkinDef>();
                    // One SkinDef per entry of SkinOrder, each with the same renderer infos and
                    // empty replacement lists, so the skin's actual look comes from Rigs.Wear in
                    // FollowSkin.
                    foreach (int n in SkinOrder)
                    {
                        SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                        skin.name = SkinIds[n];
                        skin.nameToken = SkinTokens[n];
                        skin.icon = Media.Icon(SkinIcons[n]);
                        skin.rootObject = model;
                        skin.baseSkins = new SkinDef[0];
                        skin.rendererInfos = infos.ToArray();
                        skin.gameObjectActivations = new SkinDef.GameObjectActivation[0];
                        skin.meshReplacements = new SkinDef.MeshReplacement[0];
                        skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
                        skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
                        // newer game builds read skins through SkinDefParams
                        MethodInfo fromSkinDef = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")
                            ?.GetMethod("FromSkinDef", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                        // When the SkinDefParams type and method exist, their result is written
                        // into a skinDefParams field if that field exists; otherwise the SkinDef
                        // is used as built.
                        if (fromSkinDef != null)
                            typeof(SkinDef).GetField("skinDefParams")?.SetValue(skin, fromSkinDef.Invoke(null, new object[] { skin }));
                        list.Add(skin);
                    }
                    skins = list.ToArray();
                    // The first body build publishes its skins for display builds that come later.
                    if (!display) SharedSkins = skins;
                }
                (model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>()).skins = skins;
            }

            visual.RemapChildLocator(model);

            // Only the body's model gets panel parameters: focus 0.95 above the root, camera at
            // (-1.1, 1.2, 3.8) locally, zoom between 2 and 6.
            if (!display)
            {
                ModelPanelParameters panel = model.GetComponent<ModelPanelParameters>() ?? model.AddComponent<ModelPanelParameters>();
                Transform focus = new GameObject("PainPanelFocus").transform;
                focus.SetParent(model.transform, false);
                focus.localPosition = new Vector3(0f, 0.95f, 0f);
                Transform cam = new GameObject("PainPanelCamera").transform;
                cam.SetParent(model.transform, false);
                cam.localPosition = new Vector3(-1.1f, 1.2f, 3.8f);
                panel.focusPointTransform = focus;
                panel.cameraPositionTransform = cam;
                panel.minDistance = 2f;
                panel.maxDistance = 6f;
                panel.modelRotation = Quaternion.identity;
            }
            return visual;
        }

        /// <summary>Gives the body and display an item display rule set with no rules,
        /// sized like the Commando's so every item index resolves.</summary>
        public static void InstallRules()
        {
            // Any exception is logged as a warning; NoRules may then be left created but only
            // partly filled.
            try
            {
                GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                // If the prefab loads but has no locator, model or CharacterModel, the resulting
                // exception goes to the catch below.
                ItemDisplayRuleSet source = commando
                    ? commando.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>().itemDisplayRuleSet
                    : null;
                if (!source) return;
                Type type = typeof(ItemDisplayRuleSet);
                BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
                NoRules = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
                NoRules.name = "idrsPainNone";
                // Each of the three rule-group arrays that exists and holds DisplayRuleGroup[] is
                // copied by length with empty groups, so lookups by item index stay in range but
                // display nothing.
                foreach (string fieldName in new[] { "runtimeItemRuleGroups", "runtimeEquipmentRuleGroups", "runtimeKeyItemRuleGroups" })
                {
                    FieldInfo field = type.GetField(fieldName, flags);
                    if (field == null) continue;
                    if (!(field.GetValue(source) is DisplayRuleGroup[] groups)) continue;
                    var empty = new DisplayRuleGroup[groups.Length];
                    for (int i = 0; i < groups.Length; i++)
                        empty[i] = new DisplayRuleGroup { rules = new ItemDisplayRule[0] };
                    field.SetValue(NoRules, empty);
                }
                // Every CharacterModel in the body and display prefabs gets the empty set; a
                // missing prefab is skipped.
                foreach (GameObject prefab in new[] { Plugin.Body, Plugin.Display })
                {
                    if (!prefab) continue;
                    foreach (CharacterModel m in prefab.GetComponentsInChildren<CharacterModel>(true))
                        m.itemDisplayRuleSet = NoRules;
                }
                Plugin.Log.LogInfo("PAIN_ITEMS no-display rule set installed");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("PAIN_ITEMS " + e.Message);
            }
        }

        /// <summary>Points the model's ChildLocator entries at Pain's bones, adding any that are missing.</summary>
        void RemapChildLocator(GameObject model)
        {
            // Does nothing when the model has no ChildLocator or its pair array is null.
            ChildLocator locator = model.GetComponent<ChildLocator>();
            if (!locator) return;
            // Locator child name to bone suffix; several names share one bone, for example HandR,
            // MuzzleRight and GunR all resolve to the right hand.
            var map = new Dictionary<string, string>
            {
                { "Head", "head" }, { "Chest", "spine1" }, { "Pelvis", "pelvis" },
                { "HandR", "r hand" }, { "HandL", "l hand" },
                { "MuzzleRight", "r hand" }, { "MuzzleLeft", "l hand" },
                { "Stomach", "spine" }, { "FootR", "r foot" }, { "FootL", "l foot" },
                { "ThighR", "r thigh" }, { "ThighL", "l thigh" },
                { "UpperArmR", "r upperarm" }, { "UpperArmL", "l upperarm" },
                { "LowerArmR", "r forearm" }, { "LowerArmL", "l forearm" },
                { "CalfR", "r calf" }, { "CalfL", "l calf" },
                { "GunR", "r hand" }, { "GunL", "l hand" },
                { "Neck", "neck" }, { "Base", "trall" }, { "LeftJet", "spine1" }
            };
            ChildLocator.NameTransformPair[] pairs = locator.transformPairs;
            if (pairs == null) return;
            // First pass re-points entries that already exist; an entry whose bone cannot be found
            // keeps its old transform.
            for (int i = 0; i < pairs.Length; i++)
            {
                if (map.TryGetValue(pairs[i].name, out string boneName))
                {
                    Transform bone = Bone(boneName);
                    if (bone) pairs[i].transform = bone;
                }
            }
            // Second pass appends mapped names the locator lacks, skipping any whose bone is
            // missing, then replaces the whole array.
            List<ChildLocator.NameTransformPair> result = pairs.ToList();
            foreach (KeyValuePair<string, string> kv in map)
            {
                if (result.Any(p => p.name == kv.Key)) continue;
                Transform bone = Bone(kv.Value);
                if (bone) result.Add(new ChildLocator.NameTransformPair { name = kv.Key, transform = bone });
            }
            locator.transformPairs = result.ToArray();
        }

        /// <summary>
        /// Reads the body from the CharacterModel and rebuilds the rig state, so InitRig runs here
        /// even if Build already ran it.
        /// </summary>
        void Start()
        {
            var model = GetComponent<RoR2.CharacterModel>();
            body = model ? model.body : null;
            InitRig();
            // Applies the skin once before the first frame is drawn.
            FollowSkin();
            // The static flag keeps the pre-cull hook to one subscription for all instances.
            if (!preCullHooked) { preCullHooked = true; Camera.onPreCull += PreCull; }
        }

        /// <summary>
        /// Plays the intro pose when the rig has that clip, otherwise goes straight to the idle
        /// loop.
        /// </summary>
        void StartLobby()
        {
            if (Anim[LobbyIntro])
            {
                LobbyPose(LobbyIntro, 0.1f);
                return;
            }
            PlayLoop(LobbyIdle, 1f);
        }

        // ---------------------------------------------------------------- air

        enum AirSt { None, Up, Up2, Fall }

        /// <summary>
        /// Current air phase; None means the air machine does not own the pose.
        /// </summary>
        AirSt air;
        /// <summary>
        /// Lowest vertical speed of the current airborne stretch, reset to 0 on any grounded frame.
        /// </summary>
        float airMin;
        /// <summary>
        /// Time until which a landing clip keeps the pose.
        /// </summary>
        float landUntil;
        /// <summary>
        /// Starts true, so a body that spawns in the air counts as taking off on its first frame.
        /// </summary>
        bool groundedBefore = true;
        /// <summary>
        /// Incremented on every StartFall; nothing shown here reads or resets it.
        /// </summary>
        public int FallEntries;

        public string AirPhase => air.ToString();

        const string FallClip = "dow0", LandClip = "lan0";

        /// <summary>Advance the air state machine. Returns true while the air or
        /// landing pose owns the animation.</summary>
        bool AirStep(bool ground, Vector3 vel, float flat, bool jumpEdge)
        {
            // Touchdown and takeoff compare against the previous frame's ground flag, which is
            // updated before any early return.
            float vy = vel.y;
            bool touchdown = ground && !groundedBefore;
            bool takeoff = !ground && groundedBefore;
            groundedBefore = ground;
            AnimationState jmp = Anim["jmp0"];
            // Without the jmp0 clip the air machine is off entirely and the caller falls back to
            // ground locomotion even in the air.
            if (!jmp) return false;
            if (!ground)
            {
                // Tracks the hardest downward speed for the landing check.
                airMin = Mathf.Min(airMin, vy);
                // a phase whose clip is no longer the playing one is gone
                if (air == AirSt.Up && current != "jmp0" ||
                    air == AirSt.Up2 && current != "jmp1" ||
                    air == AirSt.Fall && current != FallClip)
                    air = AirSt.None;
                // Takeoff time lets jumpNow ignore an input edge in the first 0.15 s after leaving
                // the ground.
                if (takeoff) takeoffAt = Time.time;
                // A jump is an input edge at least 0.15 s after takeoff, or, with the default
                // CrestVy of 2, an upward speed above 4 at takeoff or after a rise of more than 4
                // in one frame; for example vy going from 1 to 7 mid-air counts.
                bool jumpNow = jumpEdge && Time.time - takeoffAt > 0.15f ||
                               (vy > CrestVy + 2f && (takeoff || vy - prevVy > 4f));
                // A jump while already in an air phase, and not on the takeoff frame, plays the
                // shorter second-jump rise if that clip exists.
                if (jumpNow && air != AirSt.None && !takeoff && Anim["jmp1"])
                    StartUp(Anim["jmp1"], Up2StartF, Up2EndF, Up2Time, AirSt.Up2);
                else if (jumpNow || (air == AirSt.None && vy > CrestVy + 2f))
                    StartUp(jmp, UpStartF, UpEndF, UpTime, AirSt.Up);
                else if (air == AirSt.None)
                    // no jump edge: walked off a ledge, knocked airborne, launched
                    StartFall(WalkOffBlend);
                else if (air == AirSt.Up || air == AirSt.Up2)
                {
                    // Rising phases hand over to the fall once the clip reaches its end frame
                    // minus 0.02 s, about 0.68 s of clip time for the first rise (21/30 = 0.7).
                    AnimationState cur = Anim[current];
                    float endF = air == AirSt.Up ? UpEndF : Up2EndF;
                    if (cur && cur.time >= endF / 30f - 0.02f)
                        StartFall(FallBlend);
                    else if (vy < -CrestVy && cur)
                        // already falling: leave the rise once it is past its first frames
                        if (cur.time > (air == AirSt.Up ? UpStartF + 6 : Up2StartF + 5) / 30f)
                            StartFall(FallBlend);
                }
                // Stored for the next frame's sudden-rise test.
                prevVy = vy;
                return true;
            }
            // Grounded frames also record vertical speed, so a jump from the ground compares
            // against a fresh value.
            prevVy = vy;
            // The landing clip plays only on touchdown after an air phase whose lowest speed was
            // below HardLandVy; it holds 0.1 s when moving faster than 1.5 horizontally, otherwise
            // 0.3 s.
            if (touchdown && air != AirSt.None && airMin < HardLandVy && Anim[LandClip])
            {
                AnimationState lan = Anim[LandClip];
                lan.wrapMode = WrapMode.ClampForever;
                lan.speed = 1;
                Anim.CrossFade(LandClip, 0.08f);
                // Time is reset after CrossFade so the landing starts at its first frame.
                lan.time = 0;
                current = LandClip;
                landUntil = Time.time + (flat > 1.5f ? 0.1f : 0.3f);
            }
            // Any grounded frame clears the phase and the minimum speed.
            if (touchdown || ground) { air = AirSt.None; airMin = 0; }
            // Returning true while the landing holds keeps the caller from choosing a ground loop
            // over it.
            if (Time.time < landUntil && current == LandClip)
            {
                // running out of a landing cuts the hold short
                if (flat > 1.5f && landUntil - Time.time > 0.1f)
                    landUntil = Time.time + 0.1f;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Plays frames f0..f1 of a clip in the given time and then holds the last frame; the first
        /// rise runs 18 frames in 0.42 s, a speed of 18/30/0.42, about 1.43.
        /// </summary>
        void StartUp(AnimationState s, float f0, float f1, float time, AirSt st)
        {
            s.wrapMode = WrapMode.ClampForever;
            s.speed = (f1 - f0) / 30f / time;
            Anim.CrossFade(s.name, 0.08f);
            // Set after CrossFade so the rise starts at f0 and not where the state last stopped.
            s.time = f0 / 30f;
            current = s.name;
            air = st;
        }

        /// <summary>
        /// Missing fall clip leaves the air phase unchanged.
        /// </summary>
        void StartFall(float blend)
        {
            AnimationState fall = Anim[FallClip];
            if (!fall) return;
            fall.wrapMode = WrapMode.Loop;
            fall.speed = 1;
            Anim.CrossFade(FallClip, blend);
            current = FallClip;
            air = AirSt.Fall;
            FallEntries++;
        }

        /// <summary>
        /// A missing clip is ignored and current is left as it was; speed is updated on every call,
        /// but the cross-fade (0.2 s into nut0, 0.14 s otherwise) happens only when the clip
        /// changes.
        /// </summary>
        void PlayLoop(string clip, float speed)
        {
            AnimationState s = Anim[clip];
            if (!s) return;
            s.speed = speed;
            if (current != clip)
            {
                Anim.CrossFade(clip, clip == "nut0" ? 0.2f : 0.14f);
                current = clip;
            }
        }

        // a single clip frame as a held pose
        void HoldFrame(string clip, float frame)
        {
            // Falls back to the idle loop when the requested clip is missing.
            AnimationState s = Anim[clip];
            if (!s) { PlayLoop("nut0", 1f); return; }
            if (current != clip)
            {
                s.wrapMode = WrapMode.ClampForever;
                Anim.CrossFade(clip, 0.25f);
                current = clip;
            }
            // Speed 0 with the time set every call pins the clip at one frame; frame 91 at 30 fps
            // is about 3.03 s.
            s.speed = 0;
            s.time = frame / 30f;
        }

        /// <summary>Start a one-shot action, playing startF..endF over its duration.</summary>
        public void PlayAction(ActionPlay a)
        {
            // Missing clips are logged and the call is ignored, so Action stays whatever it was.
            AnimationState s = Anim[a.clip];
            if (!s) { Plugin.Log.LogWarning("PAIN_VISUAL missing clip " + a.clip); return; }
            a.started = Time.time;
            Action = a;
            s.wrapMode = WrapMode.ClampForever;
            s.time = a.startF / 30f;
            // Maps startF..endF onto the duration, for example frames 0 to 11 over 0.8 s give
            // 11/30/0.8, about 0.46; the 0.01 floor avoids dividing by zero.
            s.speed = (a.endF - a.startF) / 30f / Mathf.Max(0.01f, a.duration);
            Anim.CrossFade(a.clip, 0.08f);
            current = a.clip;
            // The start time is set again after CrossFade so the action starts exactly at startF.
            Anim[a.clip].time = a.startF / 30f;
        }

        public void EndAction(ActionPlay a)
        {
            // Only the action currently playing is cleared, so a stale ActionPlay ending late
            // cannot cancel a newer one; clearing current makes the next loop cross-fade in.
            if (Action == a) { Action = null; current = null; }
        }

        /// <summary>
        /// Pose captured when a gesture replaces one that is on screen; ApplyGesture fades from it
        /// to the new result over snapLen seconds.
        /// </summary>
        Vector3[] snapPos;
        Quaternion[] snapRot;
        float snapFrom = -9f;
        /// <summary>
        /// Zero until the first snapshot, which makes the fade progress 1 so no fade runs.
        /// </summary>
        float snapLen;
        /// <summary>
        /// True only after ApplyGesture has written a gesture this frame; PlayGesture, cape code
        /// and Hover read it.
        /// </summary>
        bool gestApplied;

        /// <summary>Gestures are sampled over the playing animation. Replacing a gesture
        /// that is on screen snapshots the current pose and fades out of it.</summary>
        public void PlayGesture(Gesture g, float crossFade = 0.1f)
        {
            // The snapshot is taken only if the previous gesture was actually applied, so it holds
            // last frame's gesture-blended pose.
            if (Gest != null && gestApplied && bones != null)
            {
                if (snapPos == null || snapPos.Length != bones.Length) { snapPos = new Vector3[bones.Length]; snapRot = new Quaternion[bones.Length]; }
                for (int i = 0; i < bones.Length; i++)
                {
                    snapPos[i] = bones[i].localPosition;
                    snapRot[i] = bones[i].localRotation;
                }
                snapFrom = Time.time; snapLen = crossFade;
                // The new gesture starts at full weight unless it asks to keep its fade-in, since
                // the snapshot fade already smooths the change.
                if (!g.keepFadeIn) g.fadeIn = 0;
            }
            // Body and leg holds capture the same pose into the gesture; with no applied gesture
            // to replace they keep whatever arrays the gesture already carried.
            if (g.holdLegs || g.holdBody)
            {
                if (Gest != null && gestApplied && bones != null)
                {
                    g.legPos = new Vector3[bones.Length];
                    g.legRot = new Quaternion[bones.Length];
                    for (int i = 0; i < bones.Length; i++)
                    {
                        g.legPos[i] = bones[i].localPosition;
                        g.legRot[i] = bones[i].localRotation;
                    }
                }
            }
            g.started = Time.time;
            Gest = g;
        }

        /// <summary>Ends exactly g, fading it out over fade seconds.</summary>
        public void EndGesture(Gesture g, float fade = 0.12f)
        {
            // Only shortens: the end moves to at most age + fade and never past the original
            // duration; other gestures are left alone.
            if (Gest == g) { g.duration = Mathf.Min(g.duration, g.Age + fade); g.fadeOut = fade; }
        }

        float lobbyPoseUntil;

        /// <summary>Authored menu poses.</summary>
        public void LobbyPose(string clip, float fade = 0.1f)
        {
            // Missing clips are ignored; the pose clip holds its last frame because of
            // ClampForever.
            AnimationState s = Anim[clip];
            if (!s) return;
            s.wrapMode = WrapMode.ClampForever;
            s.speed = 1f;
            Anim.CrossFade(clip, fade);
            s.time = 0;
            current = clip;
            // nothing may cross-fade it away until the pose has run its course
            lobbyPoseUntil = Time.time + s.length;
        }

        /// <summary>
        /// RunRate passes rates up to RunKnee through with a floor of 0.7, then grows at 0.2 per
        /// unit above it up to 1.6; for example 0.5 gives 0.7 and 2 gives 1.45 + 0.55 × 0.2 = 1.56.
        /// </summary>
        public static float RunKnee = 1.45f, RunAbove = 0.2f, RunRef = 6.8f, RunMin = 0.7f, RunMax = 1.6f;
        /// <summary>
        /// Walk plays between speeds 1 and WalkBelow at speed / 0.5, clamped to 1..3.2; above
        /// WalkBelow the run loop is used.
        /// </summary>
        public static float WalkRef = 0.5f, WalkMax = 3.2f, WalkBelow = 2.2f;
        public static float RunRate(float r) =>
            r <= RunKnee ? Mathf.Max(RunMin, r) : Mathf.Min(RunMax, RunKnee + (r - RunKnee) * RunAbove);

        /// <summary>
        /// Vertical speed of the previous AirStep call.
        /// </summary>
        private float prevVy;

        private float takeoffAt;

        /// <summary>
        /// Uses the remote motion's ground flag when a body and motion exist, otherwise the
        /// character motor's, and false without a body.
        /// </summary>
        public bool Grounded => body && Motion ? Motion.Grounded : body && body.characterMotor && body.characterMotor.isGrounded;

        /// <summary>
        /// Smoothed world rotation of the pivot, seeded from the pivot's current rotation the first
        /// time it is used.
        /// </summary>
        Quaternion presRot;
        bool presRotSet;
        public static bool JumpEdgeFromOwner;

        void LateUpdate()
        {
            // Runs before the Dying check, so it is called every frame while the component is
            // active.
            Rigs.CheckRamp();
            if (Dying) return;
            // Caches can be missing when fields were not kept on the object, so the rig state is
            // rebuilt before use.
            if (cachePos == null || bones == null) InitRig();
            FollowSkin();

            if (isDisplay || !body)
            {
                // lobby: intro, then the second pose, then the idle loop
                if (current == LobbyIntro && Time.time > lobbyPoseUntil - LobbyBlend
                    && Anim[LobbyPose2])
                    LobbyPose(LobbyPose2, LobbyBlend);
                else if (current != LobbyIdle)
                {
                    // The idle loop starts LobbyBlend before the pose ends when it exists; without
                    // it, the nut0 loop starts once the pose has ended.
                    if (Time.time > lobbyPoseUntil - (Anim[LobbyIdle] ? LobbyBlend : 0))
                    {
                        if (Anim[LobbyIdle])
                        {
                            AnimationState idle = Anim[LobbyIdle];
                            idle.wrapMode = WrapMode.Loop;
                            idle.speed = 1;
                            Anim.CrossFade(LobbyIdle, LobbyBlend);
                            current = LobbyIdle;
                        }
                        else
                            PlayLoop("nut0", 1f);
                    }
                }
                // The display's facing is fixed every frame, overriding anything else that turned
                // the pivot.
                if (isDisplay && Presentation)
                    Presentation.localRotation = Quaternion.Euler(0, LobbyYaw, 0);
                ApplyFace();
                return;
            }
            // Death latches Dying, and from then on the rig keeps its last pose.
            if (!body.healthComponent.alive) { Dying = true; return; }

            float want = Action != null ? Action.yaw : 0f;
            // Turns at most 900 degrees per second toward the action's yaw, so a 90-degree turn
            // takes 0.1 s.
            yawNow = Mathf.MoveTowardsAngle(yawNow, want, Time.deltaTime * 900f);

            // Heading comes from the character direction when present, otherwise from the body
            // object's rotation.
            Quaternion bodyDir = body.characterDirection
                ? RoR2.Util.QuaternionSafeLookRotation(body.characterDirection.forward)
                : body.gameObject.transform.rotation;
            // while riding, the rig follows the direction of travel
            if (Ride.Active)
            {
                Vector3 v = Motion ? Motion.Velocity : Vector3.zero;
                Vector3 hv = new Vector3(v.x, 0, v.z);
                // Riding faces the horizontal velocity only above speed 3 (squared 9), so slow
                // drift keeps the body heading.
                if (hv.sqrMagnitude > 9f) bodyDir = Quaternion.LookRotation(hv.normalized, Vector3.up);
            }

            if (!wall) wall = body.GetComponent<WallRun>();
            // Wall-run placement is ignored while riding.
            bool wallActive = wall && wall.ViewRunning && !Ride.Active;
            wallBlend = Mathf.MoveTowards(wallBlend, wallActive ? 1 : 0, Time.deltaTime * 8f);
            if (wallActive)
            {
                // upright against the wall, kept at a smoothed distance from the contact plane
                wallRot = Quaternion.LookRotation(wall.ViewTravel, wall.ViewNormal);
                Vector3 n = wall.ViewNormal;
                Vector3 origin = body.corePosition;
                // Signed distance of the body core from the wall contact plane along the wall
                // normal.
                float measured = Vector3.Dot(origin - wall.ViewContact, n);
                // Smoothing factor 1 - exp(-20·dt) is about 0.28 per frame at 60 fps and stays
                // frame-rate independent.
                wallDist = wallDistKnown
                    ? Mathf.Lerp(wallDist, measured, 1f - Mathf.Exp(-Time.deltaTime * 20f))
                    : measured;
                wallDistKnown = true;
                // Target sits on the contact plane at the smoothed distance, pushed 0.06 off the
                // wall along the normal.
                wallPos = origin - n * wallDist + n * 0.06f;
            }
            else wallDistKnown = false;
            // Wall rotation replaces the heading and the action yaw entirely.
            Quaternion rot = wallActive ? wallRot : bodyDir * Quaternion.AngleAxis(yawNow, Vector3.up);
            if (!presRotSet) { presRot = Presentation.rotation; presRotSet = true; }
            // Exponential approach at rate 18 on a wall and 20 otherwise, independent of frame
            // rate.
            presRot = Quaternion.Slerp(presRot, rot, 1f - Mathf.Exp(-Time.deltaTime * (wallActive ? 18 : 20)));
            Presentation.rotation = presRot;
            Transform model = body.modelLocator ? body.modelLocator.modelParentTransform : null;
            // With the model at its parent, this is exactly the body's foot position; otherwise
            // the model's own offset from its parent is kept.
            Presentation.position = model
                ? transform.position + (body.footPosition - model.position)
                : body.footPosition;
            // Smoothstep of wallBlend, so the slide onto the wall eases in and out.
            if (wallBlend > 0)
                Presentation.position = Vector3.Lerp(Presentation.position, wallPos,
                    wallBlend * wallBlend * (3f - 2f * wallBlend));

            // fresh jump → trigger once
            bool jumped = false;
            PainRemoteMotion jumpMotion = Motion;
            // Fires once per new serial, however many frames pass.
            if (jumpMotion && jumpMotion.JumpSerial != seenJumpSerial)
            {
                seenJumpSerial = jumpMotion.JumpSerial;
                jumped = true;
            }

            // Revival can replace Action and move, rotate and scale the pivot; its return value is
            // not used here.
            RevivalPose();
            // Actions without holdEnd expire after their duration; holdEnd actions stay until
            // EndAction or the revival reset clears them.
            if (Action != null && !Action.holdEnd && Action.Age >= Action.duration)
                Action = null;
            if (Action == null)
            {
                PainRemoteMotion m = Motion;
                Vector3 vel = m ? m.Velocity : Vector3.zero;
                float flat = new Vector2(vel.x, vel.z).magnitude;
                // The ride picks its clip from velocity; no other locomotion branch runs while
                // riding.
                if (Ride.Active)
                    PlayLoop(Ride.Clip(vel), 1f);
                else if (wallActive)
                {
                    // Standing on a wall idles; otherwise the run speed comes from velocity along
                    // the wall plane, with a floor of 0.6.
                    if (wall.ViewStanding)
                        PlayLoop("nut0", 1f);
                    else
                        PlayLoop("run1", Mathf.Max(0.6f,
                            RunRate(Vector3.ProjectOnPlane(vel, wall.ViewNormal).magnitude / RunRef)));
                }
                else if (Flying || !AirStep(Grounded, vel, flat, jumped))
                {
                    if (Flying)
                        HoldFrame(HoverClip, HoverFrame);
                    else if (flat > WalkBelow)
                        PlayLoop("run1", RunRate(flat / RunRef));
                    else if (flat > 1f && Anim["wlk"])
                        PlayLoop("wlk", Mathf.Clamp(flat / WalkRef, 1f, WalkMax));
                    else
                        PlayLoop("nut0", 1f);
                }
            }
            // Ride capture runs after the base clip is chosen and before the overlay layers.
            if (Ride.Active)
                Ride.Capture(this);
            if (Flying) air = AirSt.None;   // no touchdown pose on the hover exit
            // Layers run in a fixed order, each writing over the pose left by the one before:
            // gesture, hover, receiver, cape taming, cape flare, face.
            ApplyGesture();
            Hover();
            Receiver();
            // The cape is pulled toward rest during actions and applied gestures, unless the
            // gesture sets freeCape.
            if (Action != null || (gestApplied && (Gest == null || !Gest.freeCape)))
                TameCape();
            if (gestApplied && Gest != null && Gest.capeFlare != 0)
                FlareCape(Gest);
            ApplyFace();

            Ride.Tick(this);
            // pre-cull re-asserts this pose right before rendering
            if (Ride.Active)
            {
                // Pin records the final pivot pose of this frame; PreCull drops instances whose
                // record is not from the current frame.
                pinRot = Presentation.rotation;
                pinPos = Presentation.position;
                pinFrame = Time.frameCount;
                if (!pinned) { pinned = true; Pinned.Add(this); }
            }
        }

        // ---------------------------------------------------------------- pin

        static readonly List<CharVisual> Pinned = new List<CharVisual>();
        static bool preCullHooked;
        bool pinned;
        Quaternion pinRot;
        Vector3 pinPos;
        int pinFrame;

        /// <summary>
        /// Runs for every camera and walks the list backward so RemoveAt does not skip entries.
        /// </summary>
        static void PreCull(Camera c)
        {
            // dead bodies and destroyed rigs leave the list quietly
            for (int i = Pinned.Count - 1; i >= 0; i--)
            {
                CharVisual v = Pinned[i];
                // Destroyed components or pivots are removed without touching anything.
                if (!v || !v.Presentation) { Pinned.RemoveAt(i); continue; }
                // An instance no longer riding, or not refreshed this frame, is unpinned so it can
                // be added again later.
                if (!v.Ride.Active || v.pinFrame != Time.frameCount) { v.pinned = false; Pinned.RemoveAt(i); continue; }
                // Writes only when something moved the pivot after LateUpdate.
                if (v.Presentation.rotation != v.pinRot || v.Presentation.position != v.pinPos)
                    v.Presentation.SetPositionAndRotation(v.pinPos, v.pinRot);
            }
        }

        // ---------------------------------------------------------------- cape

        int[] capeIdx;
        Quaternion[] capeIdle;

        /// <summary>
        /// Finds cape bones and records their rest rotations from frame 0 of the idle clip.
        /// </summary>
        void CacheCapeIdle()
        {
            var list = new List<int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i].name.Contains("cape bone")) list.Add(i);
            capeIdx = list.ToArray();
            capeIdle = new Quaternion[capeIdx.Length];
            // sample the idle clip's first frame for the cape's rest pose, then put the bones back
            AnimationClip clip = Anim ? Anim.GetClip("nut0") : null;
            // Current rotations are saved before sampling so the cape can be put back afterward.
            Quaternion[] animRot = capeIdx.Select(i => bones[i].localRotation).ToArray();
            if (clip)
            {
                Vector3 p = Rig.localPosition;
                Quaternion r = Rig.localRotation;
                // Sampling writes the whole rig, so Rig's own transform is restored; bones other
                // than the cape keep the sampled frame until the next animation update.
                clip.SampleAnimation(Rig.gameObject, 0f);
                Rig.localPosition = p;
                Rig.localRotation = r;
            }
            for (int i = 0; i < capeIdx.Length; i++)
            {
                capeIdle[i] = bones[capeIdx[i]].localRotation;
                bones[capeIdx[i]].localRotation = animRot[i];
            }
        }

        [System.NonSerialized] public int SkinOverride = -1;   // >=0 beats the player's skin choice (lobby preview)
        /// <summary>
        /// CapeBlend is the fraction pulled toward rest each call; CapeMaxDeg caps how far a bone
        /// may stay from rest.
        /// </summary>
        public static float CapeBlend = 0.25f, CapeMaxDeg = 55f;

        /// <summary>Pull every cape bone's final rotation toward its rest pose.</summary>
        void TameCape()
        {
            if (capeIdx == null || CapeBlend <= 0) return;
            for (int i = 0; i < capeIdx.Length; i++)
            {
                Transform b = bones[capeIdx[i]];
                // For example, a bone 100 degrees from rest goes to 75 after the 25% pull and is
                // then capped to 55.
                Quaternion tame = Quaternion.Slerp(b.localRotation, capeIdle[i], CapeBlend);
                b.localRotation = Quaternion.RotateTowards(capeIdle[i], tame, CapeMaxDeg);
            }
        }

        /// <summary>Swing the lowest cape bones behind the pelvis outward.</summary>
        void FlareCape(Gesture g)
        {
            if (capeIdx == null || g.capeFlare == 0f) return;
            // Weight ramps in over fadeIn + 0.08 s, out over fadeOut, and scales with legWeight,
            // so the flare only shows when the gesture reaches the legs.
            float k = Mathf.Clamp01(g.Age / Mathf.Max(0.01f, g.fadeIn + 0.08f))
                      * Mathf.Clamp01((g.duration - g.Age) / Mathf.Max(0.01f, g.fadeOut)) * legWeight;
            if (k <= 0.001f) return;
            Transform pelvis = Bone("pelvis");
            if (!pelvis) return;
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            foreach (int idx in capeIdx)
            {
                Transform b = bones[idx];
                // Only top cape bones, whose parent is not a cape bone, are swung; the children
                // follow.
                if (b.parent && b.parent.name.Contains("cape bone")) continue;
                // Only bones behind the pelvis along the flat facing, by more than 0.02, are
                // affected.
                if (Vector3.Dot(b.position - pelvis.position, fwd) > -0.02f) continue;
                // Rotates in world space about the sideways axis by capeFlare × k degrees.
                b.rotation = Quaternion.AngleAxis(g.capeFlare * k, side) * b.rotation;
            }
        }

        // ---------------------------------------------------------------- face

        public static string FaceClip = "win10";
        /// <summary>
        /// Off by default, which turns ApplyFace off entirely.
        /// </summary>
        public static bool CalmFace = false;
        /// <summary>
        /// World-space drops along the head's up axis for the lip corners and upper lips.
        /// </summary>
        public static float CornerDown = 0.0016f;
        public static float UpperDown = 0.0008f;
        static readonly string[] Corners = { "lip_l04", "lip_r04" };
        static readonly string[] Uppers = { "lip_l03", "lip_r03" };

        int[] faceIdx;
        Vector3[] facePos;
        Quaternion[] faceRot;
        /// <summary>
        /// Neck-to-head direction in head-local space, captured once in CacheFace.
        /// </summary>
        Vector3 headUpLocal = Vector3.up;
        /// <summary>
        /// Model forward in head-local space; it stays zero when the forward was vertical, and
        /// LevelHead and KickExtras check for that.
        /// </summary>
        Vector3 headFwdLocal;
        public static float LastHeadRoll;

        void CacheFace()
        {
            Transform head = Bone("head");
            Transform neck = Bone("neck");
            if (head && neck)
            {
                // Head up in head-local space is the neck-to-head direction at rest.
                headUpLocal = head.InverseTransformDirection((head.position - neck.position).normalized);
                Vector3 fwd = transform.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude > 0.01f)
                    headFwdLocal = head.InverseTransformDirection(fwd.normalized);
            }
            Transform face = Bone("face03");
            AnimationClip clip = Anim ? Anim.GetClip(FaceClip) : null;
            // Without the face bone or face clip nothing is cached and ApplyFace stays off.
            if (!face || !clip) return;
            var list = new List<int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != face && bones[i].IsChildOf(face)) list.Add(i);
            faceIdx = list.ToArray();
            // sample the face clip's last frame, keep the face bones, restore the rest
            Vector3 rigPos = Rig.localPosition;
            Quaternion rigRot = Rig.localRotation;
            // The whole rig is saved because sampling overwrites all keyed bones.
            Quaternion[] savedRot = bones.Select(b => b.localRotation).ToArray();
            Vector3[] savedPos = bones.Select(b => b.localPosition).ToArray();
            // Samples the clip's last frame for the face pose.
            clip.SampleAnimation(Rig.gameObject, clip.length);
            facePos = faceIdx.Select(i => bones[i].localPosition).ToArray();
            faceRot = faceIdx.Select(i => bones[i].localRotation).ToArray();
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i].localRotation = savedRot[i];
                bones[i].localPosition = savedPos[i];
            }
            Rig.localPosition = rigPos;
            Rig.localRotation = rigRot;
        }

        void ApplyFace()
        {
            // Skips while off, uncached, or while the lobby intro is still running so the intro
            // keeps its own expression.
            if (!CalmFace || faceIdx == null || current == LobbyIntro && Time.time <= lobbyPoseUntil) return;
            // Stamps the stored face pose over whatever the animation wrote.
            for (int i = 0; i < faceIdx.Length; i++)
            {
                Transform b = bones[faceIdx[i]];
                b.localPosition = facePos[i];
                b.localRotation = faceRot[i];
            }
            Transform head = Bone("head");
            if (!head) return;
            // Lips are then lowered in world space along the current head up, 0.0016 for corners
            // and 0.0008 for upper lips.
            Vector3 up = head.TransformDirection(headUpLocal);
            foreach (string name in Corners)
            {
                Transform b = Bone(name);
                if (b) b.position -= up * CornerDown;
            }
            foreach (string name in Uppers)
            {
                Transform b = Bone(name);
                if (b) b.position -= up * UpperDown;
            }
        }

        // ---------------------------------------------------------------- gesture

        public static float LegsIn = 14f;
        public static float LegsOut = 7f;
        /// <summary>
        /// Seconds of tail a committed gesture keeps once the player starts moving.
        /// </summary>
        public static float TailYield = 0.14f;
        /// <summary>
        /// When on, bones in both masks follow legWeight, and the spine and thighs are re-posed
        /// after blending.
        /// </summary>
        public static bool AttackSpineFix = true;
        /// <summary>
        /// Degrees the head's target up is tilted back in KickExtras.
        /// </summary>
        public static float HeadBack = 8f;
        public static float ArmOut = 0.45f;
        public static float ArmBack = 0.3f;
        public static float ArmDown = 0.45f;
        /// <summary>
        /// Fraction of the shoulder tilt removed in KickExtras.
        /// </summary>
        public static float ShoulderLevel = 0.9f;

        /// <summary>Samples the gesture clip over the animated pose: the upper body always,
        /// the legs by legWeight (standing still, committed, or inside the legs window).</summary>
        void ApplyGesture()
        {
            // Cleared first so every early return leaves it false, which stops PlayGesture
            // snapshotting and the cape code treating the gesture as shown.
            gestApplied = false;
            Gesture g = Gest;
            // An action suppresses gestures without clearing Gest; the gesture's age keeps running
            // meanwhile.
            if (g == null || Action != null) return;
            float age = g.Age;
            if (age >= g.duration) { Gest = null; return; }
            AnimationClip clip = Anim.GetClip(g.clip);
            if (!clip) { Gest = null; return; }

            bool ground = Grounded;
            // Horizontal speed squared, 0 without a body or motion.
            float speedSq = body && Motion ? new Vector2(Motion.Velocity.x, Motion.Velocity.z).sqrMagnitude : 0f;
            // a committed gesture yields its tail when the player moves off
            if (g.commit && age > g.Play && speedSq > 4f && g.duration - age > TailYield)
            {
                // For example age 0.5 past Play, speed above 2, 0.4 s left: the duration becomes
                // 0.64 and it fades over 0.14 s.
                g.duration = age + TailYield;
                g.fadeOut = TailYield;
            }
            // Fade-in raised to fadePow times linear fade-out; for example fadeIn 0.1, age 0.05,
            // fadePow 2 gives 0.25, and 0.07 s left of a 0.14 fade-out halves that.
            float w = Mathf.Pow(Mathf.Clamp01(age / Mathf.Max(0.0001f, g.fadeIn)), g.fadePow)
                      * Mathf.Clamp01((g.duration - age) / g.fadeOut);
            // Grounded and slower than about 1.1 horizontally.
            bool still = ground && speedSq < 1.2f;
            // Legs join when not riding and either committed on the ground, allowed while still,
            // or inside the legsFrom..legsUntil window.
            bool fullBody = !Ride.Active && (g.commit && ground || g.fullBodyWhenStill && still
                                             || age >= g.legsFrom && age < g.legsUntil);
            legWeight = Mathf.MoveTowards(legWeight, fullBody ? 1 : 0, Time.deltaTime * (fullBody ? LegsIn : LegsOut));

            // The animated pose is cached before sampling overwrites it.
            for (int i = 0; i < bones.Length; i++)
            {
                cachePos[i] = bones[i].localPosition;
                cacheRot[i] = bones[i].localRotation;
            }
            Transform spine = Bone("spine");
            Transform thighL = Bone("l thigh");
            Transform thighR = Bone("r thigh");
            bool hips = spine && thighL && thighR;
            // World poses of the thighs before sampling, used to restore them by legWeight and
            // while riding.
            Vector3 thighLPos = hips ? thighL.position : Vector3.zero;
            Vector3 thighRPos = hips ? thighR.position : Vector3.zero;
            Quaternion thighLRot = hips ? thighL.rotation : Quaternion.identity;
            Quaternion thighRRot = hips ? thighR.rotation : Quaternion.identity;

            // Rig's local transform is saved because sampling can key it and hover sets it.
            Vector3 rigPos = Rig.localPosition;
            Quaternion rigRot = Rig.localRotation;
            // Gesture frames are on a 30 fps timeline.
            clip.SampleAnimation(Rig.gameObject, g.Frame / 30f);
            Rig.localPosition = rigPos;
            Rig.localRotation = rigRot;

            // Spine orientation relative to Rig in the sampled pose, reapplied after the lower
            // body is blended back.
            Quaternion spineLocal = hips ? Quaternion.Inverse(Rig.rotation) * spine.rotation : Quaternion.identity;
            Transform keepArm = g.keepArmR ? Bone("r upperarm") : null;
            // Taken after sampling, so this is the gesture's rotation for the right upper arm.
            Quaternion keepArmRot = keepArm ? keepArm.rotation : Quaternion.identity;

            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == Rig) continue;
                // Pure upper-body bones take weight w; others take w × legWeight; the result
                // blends from the cached animated pose toward the sampled one.
                float k = upper[i] && (!AttackSpineFix || !legs[i]) ? w : w * legWeight;
                // The kept arm and its children return to the animated pose here; only the upper
                // arm is pulled toward the gesture afterward.
                if (keepArm && (bones[i] == keepArm || bones[i].IsChildOf(keepArm))) k = 0f;
                // Near full weight the sampled value is already in place.
                if (k >= 0.999f) continue;
                bones[i].localPosition = Vector3.Lerp(cachePos[i], bones[i].localPosition, k);
                bones[i].localRotation = Quaternion.Slerp(cacheRot[i], bones[i].localRotation, k);
            }
            if (keepArm)
                keepArm.rotation = Quaternion.Slerp(keepArm.rotation, keepArmRot, w);

            if (hips && AttackSpineFix)
            {
                // The less the legs follow, the more the sampled spine pose relative to Rig is
                // forced back, since blending its ancestors changed its world rotation.
                float spineK = w * (1f - legWeight);
                if (spineK > 0.001f)
                    spine.rotation = Quaternion.Slerp(spine.rotation, Rig.rotation * spineLocal, spineK);
                // With legWeight 0 the thighs return exactly to their animated world pose; at 1
                // they keep the gesture's.
                float legK = legWeight;
                thighL.SetPositionAndRotation(Vector3.Lerp(thighLPos, thighL.position, legK), Quaternion.Slerp(thighLRot, thighL.rotation, legK));
                thighR.SetPositionAndRotation(Vector3.Lerp(thighRPos, thighR.position, legK), Quaternion.Slerp(thighRRot, thighR.rotation, legK));
            }

            // Yaw turns the pelvis about world up through itself; lean tips the spine about the
            // sideways axis turned by that same yaw.
            if ((g.yawDeg != 0f || g.leanDeg != 0f) && w * legWeight > 0.001f)
            {
                float k = w * legWeight;
                Transform pelvis = Bone("pelvis");
                Transform leanBone = Bone("spine");
                Vector3 fwd = transform.forward;
                fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                if (pelvis && g.yawDeg != 0f)
                    pelvis.RotateAround(pelvis.position, Vector3.up, g.yawDeg * k);
                if (leanBone && g.leanDeg != 0f)
                    leanBone.rotation = Quaternion.AngleAxis(-g.leanDeg * k, Quaternion.AngleAxis(g.yawDeg * k, Vector3.up) * side) * leanBone.rotation;
            }

            // Tilts the chest about the sideways axis by uprightDeg scaled by weight.
            if (g.uprightDeg != 0f && w * legWeight > 0.001f)
            {
                Transform chest = Bone("spine1");
                if (chest)
                {
                    Vector3 fwd = transform.forward;
                    fwd.y = 0f;
                    fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
                    chest.rotation = Quaternion.AngleAxis(g.uprightDeg * w * legWeight, Vector3.Cross(Vector3.up, fwd)) * chest.rotation;
                }
            }

            if ((g.headUp > 0f || g.guardL > 0f) && w * legWeight > 0.001f)
                KickExtras(g, w * legWeight);

            // Body hold: every bone except Rig, both arm chains and names containing "cape" blends
            // toward the snapshot; it fades over 0.15 s after Play × hitFrac, so Play 0.4 and
            // hitFrac 0.5 hold fully until 0.2 s and release by 0.35 s.
            if (g.holdBody && g.legRot != null && g.legRot.Length == bones.Length && Grounded)
            {
                // the body holds its pose until the hit, arms and cape stay free
                float k = w * (1f - Mathf.Clamp01((age - g.Play * g.hitFrac) / 0.15f));
                Transform armL = Bone("l upperarm");
                Transform armR = Bone("r upperarm");
                if (k > 0.001f)
                {
                    for (int i = 0; i < bones.Length; i++)
                    {
                        Transform b = bones[i];
                        if (b == Rig) continue;
                        if (armL && (b == armL || b.IsChildOf(armL))) continue;
                        if (armR && (b == armR || b.IsChildOf(armR))) continue;
                        if (b.name.Contains("cape")) continue;
                        b.localPosition = Vector3.Lerp(b.localPosition, g.legPos[i], k);
                        b.localRotation = Quaternion.Slerp(b.localRotation, g.legRot[i], k);
                    }
                }
            }

            // Leg hold blends every bone outside the pure upper body toward the snapshot by w
            // while grounded.
            if (g.holdLegs && g.legRot != null && g.legRot.Length == bones.Length && Grounded)
            {
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == Rig) continue;
                    if (upper[i] && !legs[i]) continue;
                    bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, g.legPos[i], w);
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, g.legRot[i], w);
                }
            }

            // A throwing post hook is logged once and removed from this gesture.
            if (g.post != null)
            {
                try
                {
                    g.post.Invoke(this, w);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("PAIN_VISUAL post " + e.Message);
                    g.post = null;
                }
            }

            // While riding the thighs go back to their pre-sample pose whatever the gesture did.
            if (Ride.Active && hips)
            {
                thighL.SetPositionAndRotation(thighLPos, thighLRot);
                thighR.SetPositionAndRotation(thighRPos, thighRRot);
            }

            // k eases from 1 to 0 over snapLen; for example 0.05 s into a 0.1 s fade gives snapT
            // 0.5 and k 0.5.
            float snapT = snapLen > 0f ? (Time.time - snapFrom) / snapLen : 1f;
            if (snapT < 1f && snapPos != null && snapPos.Length == bones.Length)
            {
                float k = 1f - snapT * snapT * (3f - 2f * snapT);
                for (int i = 0; i < bones.Length; i++)
                {
                    if (bones[i] == Rig) continue;
                    // While riding only pure upper-body bones fade from the snapshot.
                    if (Ride.Active && !(upper[i] && !legs[i])) continue;
                    bones[i].localPosition = Vector3.Lerp(bones[i].localPosition, snapPos[i], k);
                    bones[i].localRotation = Quaternion.Slerp(bones[i].localRotation, snapRot[i], k);
                }
            }
            gestApplied = true;
        }

        /// <summary>Turns the head (and optionally the neck) to look level along Fwd.
        /// Returns the head's roll before the correction, in degrees.</summary>
        public float LevelHead(float k, bool neckToo = true)
        {
            Transform neck = Bone("neck");
            Transform head = Bone("head");
            // No-op without a head, for a tiny weight, or when the forward direction was never
            // captured.
            if (!head || k <= 0.001f || headFwdLocal.sqrMagnitude < 0.5f) return 0f;
            Vector3 fwd = Fwd;

            // Builds the head's frame from the cached local up and forward, reads its roll from
            // the right axis' height, and returns the rotation that turns that frame to face Fwd
            // level while keeping its pitch.
            Quaternion Correction(out float roll)
            {
                Vector3 up = head.TransformDirection(headUpLocal);
                Quaternion look = Quaternion.LookRotation(head.TransformDirection(headFwdLocal), up);
                Vector3 right = look * Vector3.right;
                roll = Mathf.Asin(Mathf.Clamp(right.y, -1f, 1f)) * Mathf.Rad2Deg;
                Vector3 f = look * Vector3.forward;
                float flat = new Vector2(f.x, f.z).magnitude;
                // The horizontal part is kept at least 0.2 long so a steep pitch still yields a
                // valid direction.
                return Quaternion.LookRotation((fwd * Mathf.Max(0.2f, flat) + Vector3.up * f.y).normalized, Vector3.up)
                       * Quaternion.Inverse(look);
            }

            Quaternion fix = Correction(out float headRoll);
            // The neck takes half the weight first; the correction is then recomputed because
            // turning the neck moved the head.
            if (neck && neckToo)
                neck.rotation = Quaternion.Slerp(Quaternion.identity, fix, 0.5f * k) * neck.rotation;
            fix = Correction(out _);
            head.rotation = Quaternion.Slerp(Quaternion.identity, fix, k) * head.rotation;
            LastHeadRoll = headRoll;
            return headRoll;
        }

        void KickExtras(Gesture g, float k)
        {
            Vector3 fwd = transform.forward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Transform chest = Bone("spine1");
            Transform armL = Bone("l upperarm");
            Transform armR = Bone("r upperarm");
            // level the shoulders
            if (g.headUp > 0f && ShoulderLevel > 0f && chest && armL && armR)
            {
                // Shoulder line with the forward component removed, compared against the level
                // sideways axis.
                Vector3 across = Vector3.ProjectOnPlane(armR.position - armL.position, fwd);
                if (across.sqrMagnitude > 0.0001f)
                    chest.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(across, side, fwd) * ShoulderLevel * k, fwd) * chest.rotation;
            }
            Transform neck = Bone("neck");
            Transform head = Bone("head");
            if (g.headUp > 0f && neck && head)
            {
                // Target up is world up tilted back HeadBack degrees about the sideways axis.
                Vector3 target = Quaternion.AngleAxis(-HeadBack, side) * Vector3.up;
                Vector3 headUp = head.TransformDirection(headUpLocal);
                neck.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(headUp, target), g.headUp * k) * neck.rotation;
                // Then the face is yawed about its own up toward the flat facing, scaled by headUp
                // × k.
                if (headFwdLocal.sqrMagnitude > 0.5f)
                {
                    Vector3 up = head.TransformDirection(headUpLocal);
                    Vector3 faceFwd = Vector3.ProjectOnPlane(head.TransformDirection(headFwdLocal), up);
                    Vector3 wantFwd = Vector3.ProjectOnPlane(fwd, up);
                    if (faceFwd.sqrMagnitude > 0.0001f && wantFwd.sqrMagnitude > 0.0001f)
                        head.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(faceFwd, wantFwd, up) * g.headUp * k, up) * head.rotation;
                }
            }
        }

        // ---------------------------------------------------------------- IK

        /// <summary>Two-bone IK: bends upper/mid so end reaches target, knee toward pole.</summary>
        public void LimbTo(string upper, string mid, string end, Vector3 target, Vector3 pole, float k)
        {
            // Nothing happens for a tiny weight, missing bones, or a zero-length segment.
            if (k <= 0.001f) return;
            Transform a = Bone(upper);
            Transform b = Bone(mid);
            Transform c = Bone(end);
            if (!a || !b || !c) return;
            Vector3 root = a.position;
            Vector3 joint = b.position;
            Vector3 tip = c.position;
            float lenA = (joint - root).magnitude;
            float lenB = (tip - joint).magnitude;
            if (lenA < 0.0001f || lenB < 0.0001f) return;
            Quaternion endRot = c.rotation;
            Vector3 toTarget = target - root;
            // Clamping keeps the triangle solvable, between |a - b| + 0.001 and a + b - 0.001.
            float dist = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(lenA - lenB) + 0.001f, lenA + lenB - 0.001f);
            Vector3 dir = toTarget.normalized;
            // Law of cosines for the angle at the root; with both lengths 0.5 and distance 0.7 the
            // cosine is 0.7, about 45.6 degrees.
            float angle = Mathf.Acos(Mathf.Clamp((lenA * lenA + dist * dist - lenB * lenB) / (2f * lenA * dist), -1f, 1f));
            // Bend direction is the pole projected off the reach line; if the pole lies on that
            // line, the flat facing is used.
            Vector3 bend = Vector3.ProjectOnPlane(pole - root, dir);
            if (bend.sqrMagnitude < 1e-06f) bend = Vector3.ProjectOnPlane(Fwd, dir);
            bend.Normalize();
            Vector3 jointTarget = root + (dir * Mathf.Cos(angle) + bend * Mathf.Sin(angle)) * lenA;
            // The upper bone swings its joint onto the solved position, weighted by k.
            a.rotation = Quaternion.Slerp(a.rotation, Quaternion.FromToRotation(joint - root, jointTarget - root) * a.rotation, k);
            Vector3 tipNow = c.position;
            Vector3 jointNow = b.position;
            // The middle bone aims the tip at a point between where it is and the reach point,
            // weighted by k.
            b.rotation = Quaternion.FromToRotation(tipNow - jointNow, Vector3.Lerp(tipNow, root + dir * dist, k) - jointNow) * b.rotation;
            // The end bone keeps its original world rotation.
            c.rotation = endRot;
        }

        /// <summary>Lowers the pelvis and re-solves both legs so the feet stay planted.</summary>
        public void KneeDip(float drop, float k)
        {
            // Nothing happens for a non-positive drop, a tiny weight, or any missing leg bone.
            if (k <= 0.001f || drop <= 0f) return;
            Transform pelvis = Bone("pelvis");
            Transform footL = Bone("l foot");
            Transform footR = Bone("r foot");
            Transform calfL = Bone("l calf");
            Transform calfR = Bone("r calf");
            if (!pelvis || !footL || !footR || !calfL || !calfR) return;
            Vector3 footLPos = footL.position;
            Vector3 footRPos = footR.position;
            Vector3 kneeL = calfL.position;
            Vector3 kneeR = calfR.position;
            Quaternion footLRot = footL.rotation;
            Quaternion footRRot = footR.rotation;
            Vector3 fwd = Fwd;
            // For example drop 0.2 at k 0.5 lowers the pelvis by 0.1.
            pelvis.position += Vector3.down * drop * k;
            // Each leg is re-solved onto its saved foot position, with the knee pushed 0.4 forward
            // of where it was.
            LimbTo("l thigh", "l calf", "l foot", footLPos, kneeL + fwd * 0.4f, 1f);
            LimbTo("r thigh", "r calf", "r foot", footRPos, kneeR + fwd * 0.4f, 1f);
            // Foot world rotations are restored after both solves.
            footL.rotation = footLRot;
            footR.rotation = footRRot;
        }

        /// <summary>Two-bone IK for an arm ("l" or "r"), with optional hand orientation.</summary>
        public void ArmTo(string side, Vector3 target, Vector3 pole, float k, Vector3? handUp = null, Vector3? handFwd = null)
        {
            if (k <= 0.001f) return;
            Transform a = Bone(side + " upperarm");
            Transform b = Bone(side + " forearm");
            Transform c = Bone(side + " hand");
            if (!a || !b || !c) return;
            Vector3 root = a.position;
            Vector3 joint = b.position;
            Vector3 tip = c.position;
            float lenA = (joint - root).magnitude;
            float lenB = (tip - joint).magnitude;
            if (lenA < 0.0001f || lenB < 0.0001f) return;
            Quaternion handRot = c.rotation;
            Vector3 toTarget = target - root;
            float dist = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(lenA - lenB) + 0.001f, lenA + lenB - 0.001f);
            Vector3 dir = toTarget.normalized;
            float angle = Mathf.Acos(Mathf.Clamp((lenA * lenA + dist * dist - lenB * lenB) / (2f * lenA * dist), -1f, 1f));
            Vector3 bend = Vector3.ProjectOnPlane(pole - root, dir);
            // Same solve as LimbTo, but a degenerate pole bends the elbow downward instead of
            // forward.
            if (bend.sqrMagnitude < 1e-06f) bend = Vector3.ProjectOnPlane(Vector3.down, dir);
            bend.Normalize();
            Vector3 elbow = root + (dir * Mathf.Cos(angle) + bend * Mathf.Sin(angle)) * lenA;
            Quaternion upperRot = Quaternion.FromToRotation(joint - root, elbow - root) * a.rotation;
            a.rotation = Quaternion.Slerp(a.rotation, upperRot, k);
            Vector3 tipNow = c.position;
            Vector3 jointNow = b.position;
            Vector3 reach = root + dir * dist;
            b.rotation = Quaternion.FromToRotation(tipNow - jointNow, Vector3.Lerp(tipNow, reach, k) - jointNow) * b.rotation;
            c.rotation = handRot;
            // Optional hand up: rotates the hand's up axis toward handUp by k.
            if (handUp.HasValue)
            {
                Vector3 up = c.rotation * Vector3.up;
                c.rotation = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(up, handUp.Value), k) * c.rotation;
            }
            // Optional hand forward: twists about the hand's up axis by the signed angle to
            // handFwd, times k.
            if (handFwd.HasValue)
            {
                Vector3 fwd = c.rotation * Vector3.forward;
                Vector3 up = c.rotation * Vector3.up;
                Vector3 want = Vector3.ProjectOnPlane(handFwd.Value, up);
                Vector3 have = Vector3.ProjectOnPlane(fwd, up);
                if (want.sqrMagnitude > 0.0001f && have.sqrMagnitude > 0.0001f)
                    c.rotation = Quaternion.AngleAxis(Vector3.SignedAngle(have, want, up) * k, up) * c.rotation;
            }
        }

        /// <summary>Flat facing of the presentation (or the model when there is none).</summary>
        public Vector3 Fwd
        {
            get
            {
                Vector3 f = Presentation ? Presentation.forward : transform.forward;
                f.y = 0f;
                // Falls back to world forward when the facing is nearly vertical.
                return f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
            }
        }

        public Vector3 Chest()
        {
            Transform chest = Bone("spine1");
            if (chest) return chest.position;
            // Falls back to the body core, or one unit above the model without a body.
            return body ? body.corePosition : transform.position + Vector3.up;
        }

        // ---------------------------------------------------------------- revival

        public const float RevFall0 = 0.55f;
        public const float RevFall1 = 1.15f;
        public const float RevSwallow0 = 5.15f;
        public const float RevSwallow1 = 6.2f;
        public const float RevEmerge = 7.2f;
        /// <summary>
        /// The kneel plays out0 frames 0..4 over 0.38 s.
        /// </summary>
        public static float KneelF = 4f;
        public static float KneelT = 0.38f;
        /// <summary>
        /// Default forward tilt in degrees, before FallLimit trims it.
        /// </summary>
        public static float FallDeg = 58f;
        public static float TiltBow = 22f;
        /// <summary>
        /// Body length used by FallLimit when checking for walls ahead.
        /// </summary>
        public static float BodyLen = 1.75f;

        /// <summary>
        /// Negative means no revival is running.
        /// </summary>
        [System.NonSerialized] public float RevivalStart = -1f;
        /// <summary>
        /// Per-revival fall limit, computed on the first frame the fall branch runs.
        /// </summary>
        float fallMax = -1f;
        bool revivalPosed;
        /// <summary>
        /// Whether this component has added to the model's invisibility count.
        /// </summary>
        bool hiddenInside;
        bool tiltCaptured;
        Quaternion tiltNeck0;
        Quaternion tiltHead0;
        bool emerged;
        bool eyesShown;

        /// <summary>How far the body may fall forward without sinking into the ground or a wall ahead.</summary>
        float FallLimit()
        {
            // Starts from FallDeg and is lowered by rising ground or a wall ahead, but never below
            // 15.
            float limit = FallDeg;
            if (!Presentation) return limit;
            Vector3 fwd = Presentation.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.0001f) return limit;
            fwd.Normalize();
            Vector3 origin = Presentation.position;
            int mask = LayerIndex.world.mask;
            // Ray cast down from 1.4 ahead and 2.5 up; the ground's rise angle over that 1.4 is
            // allowed for with a 0.25 margin, so ground 0.5 above the feet gives atan2(0.75, 1.4),
            // about 28 degrees, and a limit of about 62.
            if (Physics.Raycast(origin + fwd * 1.4f + Vector3.up * 2.5f, Vector3.down, out RaycastHit ground, 6f, mask, QueryTriggerInteraction.Ignore))
            {
                float rise = Mathf.Atan2(ground.point.y - origin.y + 0.25f, 1.4f) * Mathf.Rad2Deg;
                limit = Mathf.Min(limit, 90f - Mathf.Max(0f, rise));
            }
            // Forward rays at 0.9 and 1.4 height: a wall at distance 1 gives asin(0.75/1.75),
            // about 25 degrees.
            foreach (float height in new[] { 0.9f, 1.4f })
            {
                if (Physics.Raycast(origin + Vector3.up * height, fwd, out RaycastHit hit, BodyLen, mask, QueryTriggerInteraction.Ignore))
                {
                    float deg = Mathf.Asin(Mathf.Clamp01(Mathf.Max(0.05f, hit.distance - 0.25f) / BodyLen)) * Mathf.Rad2Deg;
                    limit = Mathf.Min(limit, deg);
                }
            }
            Plugin.Log.LogInfo("PAIN_REVIVAL slump limit=" + limit.ToString("0") + " deg");
            // Logged before the 15-degree floor is applied.
            return Mathf.Max(15f, limit);
        }

        /// <summary>Revival sequence: kneel, slump forward, get swallowed, re-emerge.
        /// Returns true while the sequence owns the pose.</summary>
        bool RevivalPose()
        {
            if (RevivalStart < 0f)
            {
                // While inactive the fall limit and head-capture flag reset, so the next revival
                // measures again.
                fallMax = -1f;
                tiltCaptured = false;
                // The first inactive frame after a revival clears its action and scale and gives
                // back any invisibility it added.
                if (revivalPosed)
                {
                    revivalPosed = false;
                    emerged = false;
                    eyesShown = false;
                    Action = null;
                    if (Rig) Rig.localScale = Vector3.one;
                    var cm = GetComponent<CharacterModel>();
                    if (cm && hiddenInside)
                    {
                        cm.invisibilityCount--;
                        hiddenInside = false;
                    }
                }
                return false;
            }
            float t = Time.time - RevivalStart;
            // Gestures are dropped every frame of the sequence.
            Gest = null;
            // Kneel starts once; holdEnd keeps it from expiring on its own.
            if (!revivalPosed && Anim && Anim["out0"])
            {
                revivalPosed = true;
                PlayAction(new ActionPlay { clip = "out0", startF = 0f, endF = KneelF, duration = KneelT, holdEnd = true });
            }
            // The kneel is driven by hand with smoothstep timing until emergence, overriding the
            // speed PlayAction set.
            if (!emerged && Anim && Action != null && Action.clip == "out0")
            {
                AnimationState kneel = Anim["out0"];
                if (kneel)
                {
                    kneel.speed = 0f;
                    kneel.time = Mathf.Lerp(0f, KneelF, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / KneelT))) / 30f;
                }
            }
            // If the Animation component stopped playing, the action clip is re-enabled at full
            // weight and played again.
            if (Anim && !Anim.isPlaying && Action != null)
            {
                AnimationState s = Anim[Action.clip];
                if (s)
                {
                    s.enabled = true;
                    s.weight = 1f;
                    Anim.Play(Action.clip);
                }
            }
            // Hidden strictly between 6.2 and 7.2 s; each change adds or removes one invisibility,
            // tracked so the reset can balance it.
            bool inside = t > RevSwallow1 && t < RevEmerge;
            var model = GetComponent<CharacterModel>();
            if (model && inside != hiddenInside)
            {
                model.invisibilityCount += inside ? 1 : -1;
                hiddenInside = inside;
                Plugin.Log.LogInfo("PAIN_REVIVAL deva " + (inside ? "taken into the King of Hell" : "steps out"));
            }
            if (t >= RevEmerge)
            {
                if (!emerged)
                {
                    emerged = true;
                    // The reaction clip starts once, frames 0..11 over 0.8 s, held at the end.
                    if (Anim && Anim["rxn0"])
                        PlayAction(new ActionPlay { clip = "rxn0", startF = 0f, endF = 11f, duration = 0.8f, holdEnd = true });
                }
                // In the slow variant, rxn0 runs at its normal rate (11 frames per 0.8 s) for
                // RevFall0 after emerging, reaching frame 7.56 at 0.55 s. The last frames are then
                // stretched by RxnSlow and shaped by RxnPow.
                if (EyesOpenShot.ShotTilt && EyesOpenShot.RxnSlow > 1.01f && Anim && Action != null && Action.clip == "rxn0")
                {
                    AnimationState rxn = Anim["rxn0"];
                    if (rxn)
                    {
                        float since = t - RevEmerge;
                        float split = RevFall0;
                        // Split frame is 11 × 0.55/0.8 = 7.5625; the rest then takes (0.8 - 0.55)
                        // × RxnSlow seconds, 0.5 s at RxnSlow 2.
                        float splitF = 11f * split / 0.8f;
                        float frame = since <= split
                            ? 11f * Mathf.Max(0f, since) / 0.8f
                            : Mathf.Lerp(splitF, 11f, Mathf.Pow(Mathf.SmoothStep(0f, 1f,
                                Mathf.Clamp01((since - split) / ((0.8f - split) * EyesOpenShot.RxnSlow))), EyesOpenShot.RxnPow));
                        rxn.speed = 0f;
                        rxn.time = frame / 30f;
                    }
                }
                // The eyes shot starts at 7.75 s, only for the body with authority, once per
                // revival.
                if (!eyesShown && t >= 7.75f)
                {
                    eyesShown = true;
                    if (body && body.hasEffectiveAuthority)
                        EyesOpenShot.Play(body);
                }
                // Rise goes 0..1 over 0.5 s; the pivot moves from the mouth toward its normal
                // place on an arc peaking 1.2 high, and k = rise² keeps it near the mouth early.
                float rise = Mathf.Clamp01((t - RevEmerge) / 0.5f);
                Vector3? mouth = PathActor.RevivalMouth(body);
                if (mouth.HasValue && rise < 1f)
                {
                    float k = rise * rise;
                    Presentation.position = Vector3.Lerp(mouth.Value, Presentation.position, k) + Vector3.up * Mathf.Sin(rise * Mathf.PI) * 1.2f;
                }
                // Scale grows from 0.35 to full by rise 0.625, about 0.31 s.
                if (Rig)
                    Rig.localScale = Vector3.one * Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(rise * 1.6f));
                // Shot progress is 0 at RevEmerge + RevFall0, the same 7.75 s as the eyes shot,
                // and runs over EyesOpenShot.Dur.
                float shot = (t - RevEmerge - RevFall0) / EyesOpenShot.Dur;
                if (shot > -0.6f && shot < 1.2f)
                {
                    // Bow starts at TiltBow and eases to 0 across the tilt window, or across shot
                    // 0.12 to 0.82 without it.
                    float bow = TiltBow * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(EyesOpenShot.ShotTilt
                        ? (shot - EyesOpenShot.TiltFrom) / (EyesOpenShot.TiltTo - EyesOpenShot.TiltFrom)
                        : (shot - 0.12f) / 0.7f)));
                    Transform neck = Bone("neck");
                    Transform head = Bone("head");
                    Vector3 right = Presentation.right;
                    if (EyesOpenShot.ShotTilt && EyesOpenShot.HoldHead && neck && head)
                    {
                        // Neck and head freeze at their pose from the moment the shot starts. They
                        // are released back to the animated pose as shot reaches TiltTo.
                        if (shot >= 0f && !tiltCaptured)
                        {
                            tiltCaptured = true;
                            tiltNeck0 = neck.localRotation;
                            tiltHead0 = head.localRotation;
                        }
                        // Captured poses blend back to the animated one as shot goes from 0 to
                        // TiltTo.
                        if (tiltCaptured)
                        {
                            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(shot / EyesOpenShot.TiltTo));
                            neck.localRotation = Quaternion.Slerp(tiltNeck0, neck.localRotation, k);
                            head.localRotation = Quaternion.Slerp(tiltHead0, head.localRotation, k);
                        }
                    }
                    // Diagnostic trace line per frame while tracing is set and the shot is near
                    // its window.
                    if (Combat.Trace != null && head && shot > -0.1f && shot < 1.05f)
                    {
                        AnimationState rxnState = Anim ? Anim["rxn0"] : null;
                        Combat.Trace.Invoke("R5 sh=" + shot.ToString("0.00")
                            + " act=" + (Action != null ? Action.clip : "-")
                            + " rxnF=" + (rxnState
                                ? (rxnState.time * 30f).ToString("0.0") + " w=" + rxnState.weight.ToString("0.00") + " en=" + rxnState.enabled
                                : "-")
                            + " headPitch=" + Vector3.SignedAngle(Vector3.ProjectOnPlane(head.TransformDirection(headUpLocal), right), Vector3.up, right).ToString("0.0")
                            + " bow=" + bow.ToString("0.0"));
                    }
                    // Bow is split 45% on the neck and 55% on the head about the pivot's right
                    // axis.
                    if (neck) neck.rotation = Quaternion.AngleAxis(bow * 0.45f, right) * neck.rotation;
                    if (head) head.rotation = Quaternion.AngleAxis(bow * 0.55f, right) * head.rotation;
                }
                return true;
            }
            // Fall progress is eased twice; 0.5 after the smoothstep becomes 0.25 × 1.3 = 0.325,
            // and 1 stays 1.
            float fall = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - RevFall0) / (RevFall1 - RevFall0)));
            fall = fall * fall * (1.6f - 0.6f * fall);
            if (fallMax < 0f) fallMax = FallLimit();
            // presRot keeps the untilted heading, so the tilt is applied fresh each frame instead
            // of building up.
            if (fall > 0f)
                Presentation.rotation = Quaternion.AngleAxis(fallMax * fall, Presentation.right) * Presentation.rotation;
            if (t > RevSwallow0)
            {
                // Swallow pulls the pivot into the mouth on an arc up to 1.5 high and shrinks the
                // rig to 0.3 during the last quarter.
                float swallow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - RevSwallow0) / (RevSwallow1 - RevSwallow0)));
                Vector3? mouth = PathActor.RevivalMouth(body);
                if (mouth.HasValue)
                    Presentation.position = Vector3.Lerp(Presentation.position, mouth.Value, swallow) + Vector3.up * Mathf.Sin(swallow * Mathf.PI) * 1.5f;
                if (Rig)
                    Rig.localScale = Vector3.one * Mathf.Lerp(1f, 0.3f, Mathf.Clamp01((swallow - 0.75f) / 0.25f));
            }
            return true;
        }

        // ---------------------------------------------------------------- hover

        public static string HoverClip = "win10";
        public static float HoverFrame = 91f;
        /// <summary>
        /// Leg bend angles in degrees while hovering, scaled by the hover weight.
        /// </summary>
        public static float HoverThigh = 10f;
        public static float HoverKnee = 22f;
        public static float HoverToe = 48f;
        public static float HoverLean = 7f;
        /// <summary>
        /// Vertical bob amplitude of the rig, scaled by hover weight.
        /// </summary>
        public static float HoverBob = 0.035f;
        public static float HoverSplay = 3f;

        float hoverW;
        float hoverLean;
        bool hoverWasOn;

        /// <summary>
        /// Never true for display copies or bodiless models.
        /// </summary>
        public bool Flying => body && !isDisplay && PainFlight.Flying(body);

        void Hover()
        {
            // Hover weight moves 4 per second, so entering or leaving takes 0.25 s.
            hoverW = Mathf.MoveTowards(hoverW, Flying ? 1f : 0f, Time.deltaTime * 4f);
            if (hoverW <= 0.001f || bones == null)
            {
                // Rig's local offset is reset once, on the frame hover fully ends.
                if (Rig && hoverWasOn)
                {
                    Rig.localPosition = Vector3.zero;
                    Rig.localRotation = Quaternion.identity;
                    hoverWasOn = false;
                }
                return;
            }
            hoverWasOn = true;
            Vector3 right = Presentation.right;
            // Legs yield to a gesture in proportion to how much the gesture owns them.
            float legK = hoverW * (gestApplied ? 1f - Mathf.Clamp01(legWeight) : 1f);
            Vector3 vel = Motion ? Motion.Velocity : Vector3.zero;
            Vector3 flatVel = new Vector3(vel.x, 0f, vel.z);
            float speed = flatVel.magnitude;
            // Lean reaches HoverLean at flat speed 14 and is smoothed at rate 4.
            float leanTarget = Mathf.Clamp01(speed / 14f) * HoverLean;
            hoverLean = Mathf.Lerp(hoverLean, leanTarget, 1f - Mathf.Exp(-Time.deltaTime * 4f));
            if (legK > 0.001f)
            {
                foreach (string side in new[] { "l ", "r " })
                {
                    Transform thigh = Bone(side + "thigh");
                    Transform calf = Bone(side + "calf");
                    Transform foot = Bone(side + "foot");
                    // Left thigh splays one way and right the other about the pivot's forward
                    // axis.
                    float sign = side == "l " ? 1f : -1f;
                    if (thigh)
                        thigh.rotation = Quaternion.AngleAxis(-HoverThigh * legK, right)
                                         * Quaternion.AngleAxis(sign * HoverSplay * legK, Presentation.forward) * thigh.rotation;
                    if (calf)
                        calf.rotation = Quaternion.AngleAxis(HoverKnee * legK, right) * calf.rotation;
                    if (foot)
                        foot.rotation = Quaternion.AngleAxis(HoverToe * legK, right) * foot.rotation;
                }
            }
            if (Rig)
            {
                // Bob is a sine at 1.7 radians per second.
                Rig.localPosition = new Vector3(0f, Mathf.Sin(Time.time * 1.7f) * HoverBob * hoverW, 0f);
                Quaternion lean = speed > 0.5f
                    ? Quaternion.AngleAxis(hoverLean * hoverW, Vector3.Cross(Vector3.up, flatVel / speed))
                    : Quaternion.identity;
                // Rig's world rotation is set directly, leaning about the axis across the
                // direction of travel; below speed 0.5 there is no lean.
                Rig.rotation = lean * Presentation.rotation;
            }
        }

        // ---------------------------------------------------------------- receiver

        public static float SlashLife = 0.11f;
        public static float SlashAlpha = 0.8f;

        /// <summary>
        /// Time the receiver stays shown; receiverLong marks impale or long shows.
        /// </summary>
        float receiverUntil;
        bool receiverLong;
        GameObject receiver;
        CharacterBody impaleBody;
        float impaleHitAt;
        /// <summary>
        /// Seconds after the hit before the impale retracts.
        /// </summary>
        float impaleBack = 0.55f;
        float receiverFrom;
        float receiverLen;
        bool streakDone;
        bool receiverLeft;
        float slashFrom;
        float slashUntil;
        /// <summary>
        /// Trail object, built on first use at the world origin with no parent, so its mesh
        /// vertices are world positions.
        /// </summary>
        GameObject slashGo;
        Mesh slashMesh;
        /// <summary>
        /// Trail samples: the two edge points and time of each, kept in step and oldest first.
        /// </summary>
        readonly List<Vector3> slashA = new List<Vector3>();
        readonly List<Vector3> slashB = new List<Vector3>();
        readonly List<float> slashT = new List<float>();
        static Material slashMat;
        static ParticleSystem streakPool;
        static Material streakMat;
        static Mesh rodMesh;
        static Material rodMat;

        /// <summary>Shows the hand-held receiver for some seconds; impale stretches it into target.</summary>
        public void ShowReceiver(float seconds, bool impale, CharacterBody target = null, float hitAfter = 0.2f,
            float backAfter = 0.55f, bool left = false, float len = 0f)
        {
            // All timings are stored as absolute times measured from this call.
            receiverUntil = Time.time + seconds;
            receiverLong = impale;
            impaleBody = target;
            receiverFrom = Time.time;
            impaleHitAt = Time.time + hitAfter;
            impaleBack = backAfter;
            streakDone = false;
            receiverLeft = left;
            receiverLen = len;
        }

        /// <summary>Records a slash trail between from and until seconds from now.</summary>
        public void Slash(float from, float until)
        {
            // Clears the trail and sets the sampling window relative to now.
            slashFrom = Time.time + from;
            slashUntil = Time.time + until;
            slashA.Clear();
            slashB.Clear();
            slashT.Clear();
        }

        void SlashTrail(bool sample, Vector3 a, Vector3 b)
        {
            float now = Time.time;
            // New samples are taken only inside the window.
            if (sample && now >= slashFrom && now <= slashUntil)
            {
                slashA.Add(a);
                slashB.Add(b);
                slashT.Add(now);
            }
            // Samples older than SlashLife drop from the front.
            while (slashT.Count > 0 && now - slashT[0] > SlashLife)
            {
                slashA.RemoveAt(0);
                slashB.RemoveAt(0);
                slashT.RemoveAt(0);
            }
            // Fewer than two samples cannot form a quad, so the trail is hidden.
            if (slashT.Count < 2)
            {
                if (slashGo && slashGo.activeSelf) slashGo.SetActive(false);
                return;
            }
            if (!slashGo)
            {
                slashGo = new GameObject("Pain receiver slash");
                slashMesh = new Mesh();
                slashMesh.MarkDynamic();
                slashGo.AddComponent<MeshFilter>().sharedMesh = slashMesh;
                if (!slashMat)
                {
                    var tex = new Texture2D(32, 8, TextureFormat.RGBA32, false)
                    {
                        wrapMode = TextureWrapMode.Clamp,
                        name = "PainSlash"
                    };
                    var pixels = new Color[256];
                    for (int y = 0; y < 8; y++)
                    {
                        for (int x = 0; x < 32; x++)
                        {
                            float u = x / 31f;
                            float v = y / 7f;
                            // Alpha fades along u as (1 - u)^1.4 and softens near both edges in v;
                            // u is sample age, so the newest part is the most opaque.
                            pixels[y * 32 + x] = new Color(1f, 1f, 1f,
                                Mathf.Pow(1f - u, 1.4f)
                                * Mathf.SmoothStep(0f, 1f, Mathf.Min(v / 0.25f, 1f))
                                * Mathf.SmoothStep(0f, 1f, Mathf.Min((1f - v) / 0.12f, 1f)));
                        }
                    }
                    tex.SetPixels(pixels);
                    tex.Apply();
                    slashMat = Fx.AlphaTex(tex);
                    slashMat.SetColor("_TintColor", new Color(0.05f, 0.02f, 0.09f, SlashAlpha));
                }
                slashGo.AddComponent<MeshRenderer>().sharedMaterial = slashMat;
            }
            slashGo.SetActive(true);
            // A strip of two triangles per pair of samples; three samples give 6 vertices and 12
            // indices.
            int count = slashT.Count;
            var verts = new Vector3[count * 2];
            var uvs = new Vector2[count * 2];
            var tris = new int[(count - 1) * 6];
            for (int i = 0; i < count; i++)
            {
                float age = Mathf.Clamp01((now - slashT[i]) / SlashLife);
                verts[i * 2] = slashA[i];
                verts[i * 2 + 1] = slashB[i];
                uvs[i * 2] = new Vector2(age, 0f);
                uvs[i * 2 + 1] = new Vector2(age, 1f);
            }
            for (int i = 0; i < count - 1; i++)
            {
                int t = i * 6;
                int v = i * 2;
                tris[t] = v;
                tris[t + 1] = v + 1;
                tris[t + 2] = v + 2;
                tris[t + 3] = v + 1;
                tris[t + 4] = v + 3;
                tris[t + 5] = v + 2;
            }
            slashMesh.Clear();
            slashMesh.vertices = verts;
            slashMesh.uv = uvs;
            slashMesh.triangles = tris;
            slashMesh.RecalculateBounds();
        }

        static ParticleSystem StreakPool
        {
            get
            {
                // Shared streak particle pool, built once for all instances.
                if (!streakPool)
                {
                    streakMat = Fx.Additive(Fx.Soft);
                    streakMat.SetColor("_TintColor", new Color(0.85f, 0.7f, 1f, 1f));
                    streakPool = Fx.Pool("PainRecvStreak", streakMat, 300, 0f, 2f,
                        AnimationCurve.Linear(0f, 1f, 1f, 0.2f),
                        Fx.Grad(new object[]
                        {
                            0f, new Color(1f, 1f, 1f, 1f),
                            0.5f, new Color(1f, 1f, 1f, 0.7f),
                            1f, new Color(1f, 1f, 1f, 0f)
                        }));
                }
                return streakPool;
            }
        }

        void Receiver()
        {
            // Outside the show time, or while dying, the receiver hides and the trail keeps aging
            // out.
            if (!(Time.time < receiverUntil && !Dying))
            {
                if (receiver && receiver.activeSelf) receiver.SetActive(false);
                SlashTrail(false, default, default);
                return;
            }
            Transform hand = Bone(receiverLeft ? "l hand" : "r hand");
            Transform forearm = Bone(receiverLeft ? "l forearm" : "r forearm");
            // Missing hand or forearm leaves the receiver as it was.
            if (!hand || !forearm) return;
            if (!receiver) receiver = BuildReceiver(Presentation);
            receiver.SetActive(true);
            Vector3 dir = hand.position - forearm.position;
            dir = dir.sqrMagnitude > 1e-05f ? dir.normalized : Presentation.forward;

            if (receiverLong && impaleBody && impaleBody.healthComponent)
            {
                // Aim point is the target core raised by 0.15 × radius, capped at 0.4.
                Vector3 target = impaleBody.corePosition + Vector3.up * Mathf.Clamp(impaleBody.radius * 0.15f, 0f, 0.4f);
                Vector3 toTarget = target - hand.position;
                float dist = toTarget.magnitude;
                float now = Time.time;
                // Thrust goes 0..1 over 0.08 s starting 0.06 s before the hit; retraction goes
                // 0..1 over 0.12 s after impaleBack.
                float thrust = Mathf.Clamp01((now - (impaleHitAt - 0.06f)) / 0.08f);
                float back = Mathf.Clamp01((now - (impaleHitAt + impaleBack)) / 0.12f);
                float reach = dist + Mathf.Clamp(impaleBody.radius, 0.4f, 3f) * 0.9f + 0.3f;
                // Length goes from 0.75 to past the target by 0.9 × its clamped radius plus 0.3,
                // then back to 0.75.
                float length = Mathf.Lerp(0.75f, reach, thrust) * (1f - back) + 0.75f * back;
                receiver.transform.position = hand.position;
                receiver.transform.rotation = Quaternion.LookRotation(dist > 0.01f ? toTarget / dist : Presentation.forward, Vector3.up);
                receiver.transform.localScale = new Vector3(1.8f, 1.8f, Mathf.Max(0.1f, length));
                // Streaks fire once, when thrust passes 0.85: nine along the rod and three bursts
                // at the target.
                if (!streakDone && thrust > 0.85f)
                {
                    streakDone = true;
                    Vector3 along = dist > 0.01f ? toTarget / dist : Presentation.forward;
                    try
                    {
                        ParticleSystem pool = StreakPool;
                        for (int i = 0; i < 9; i++)
                            Fx.One(pool, hand.position + along * (length * i / 8f), along * 9f, 0.22f + 0.05f * i, 0.14f, 0f);
                        for (int i = 0; i < 3; i++)
                            Fx.One(pool, target, UnityEngine.Random.insideUnitSphere * 2f, 0.9f, 0.12f, 0f);
                    }
                    catch
                    {
                    }
                }
                // An impale does not feed the slash trail.
                return;
            }

            // Explicit length wins; otherwise 1.05 for long shows and 0.85 for short.
            float len = receiverLen > 0f ? receiverLen : receiverLong ? 1.05f : 0.85f;
            // Shrinks over the last 0.12 s; shows longer than 10 s start small and grow during
            // their first second.
            float grow = Mathf.Clamp01((receiverUntil - Time.time) / 0.12f)
                         * Mathf.Clamp01(1f - (receiverUntil - Time.time - 10f));
            receiver.transform.position = hand.position + dir * 0.02f;
            receiver.transform.rotation = Quaternion.LookRotation(dir, Presentation.up);
            receiver.transform.localScale = new Vector3(1f, 1f, len * Mathf.Max(0.05f, grow));
            // Trail spans from 0.1 along the hand to just past the rod tip.
            SlashTrail(true, hand.position + dir * 0.1f, hand.position + dir * (len * Mathf.Max(0.05f, grow) + 0.05f));
        }

        static GameObject BuildReceiver(Transform parent)
        {
            var root = new GameObject("Pain receiver");
            // Keeps its world pose when parented; Receiver sets the pose every frame anyway.
            root.transform.SetParent(parent, true);
            // Uses the prop model when available, otherwise the procedural rod below.
            if (Media.HasModel("Receiver"))
            {
                Mesh mesh = Rigs.PropMesh("Receiver", 0, out Material mat);
                var prop = new GameObject("rod");
                prop.transform.SetParent(root.transform, false);
                prop.AddComponent<MeshFilter>().sharedMesh = mesh;
                prop.AddComponent<MeshRenderer>().sharedMaterial = mat;
                prop.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                prop.transform.localScale = new Vector3(2.4f, 1.4492754f, 2.4f);
                return root;
            }
            if (!rodMesh)
            {
                // fallback: a thin tapered rod along +Z
                var verts = new List<Vector3>();
                var tris = new List<int>();
                // Eight-sided rod along +Z of length 1, with five rings tapering to a point at the
                // tip.
                int sides = 8;
                float[] rings = { 0f, 0.08f, 0.12f, 0.85f, 1f };
                float[] radii = { 0.016f, 0.02f, 0.013f, 0.011f, 0f };
                for (int r = 0; r < rings.Length; r++)
                {
                    for (int s = 0; s < sides; s++)
                    {
                        float ang = (float)s / sides * Mathf.PI * 2f;
                        verts.Add(new Vector3(Mathf.Cos(ang) * radii[r], Mathf.Sin(ang) * radii[r], rings[r]));
                    }
                }
                for (int r = 0; r < rings.Length - 1; r++)
                {
                    for (int s = 0; s < sides; s++)
                    {
                        int a = r * sides + s;
                        int b = r * sides + (s + 1) % sides;
                        int c = (r + 1) * sides + s;
                        int d = (r + 1) * sides + (s + 1) % sides;
                        // Two triangles per side between neighboring rings; the modulo wraps the
                        // last side back to the first.
                        tris.AddRange(new[] { a, c, b, b, c, d });
                    }
                }
                rodMesh = new Mesh();
                rodMesh.SetVertices(verts);
                rodMesh.SetTriangles(tris, 0);
                rodMesh.RecalculateNormals();
                rodMesh.RecalculateBounds();
                // Falls back to the Standard shader when the game shader is not found.
                rodMat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
                rodMat.color = new Color(0.06f, 0.06f, 0.07f);
                if (rodMat.HasProperty("_SpecularStrength"))
                    rodMat.SetFloat("_SpecularStrength", 0.5f);
            }
            var rod = new GameObject("rod");
            rod.transform.SetParent(root.transform, false);
            rod.AddComponent<MeshFilter>().sharedMesh = rodMesh;
            rod.AddComponent<MeshRenderer>().sharedMaterial = rodMat;
            return root;
        }

        // ---------------------------------------------------------------- skin

        [System.NonSerialized] public RideRig Ride = new RideRig();

        /// <summary>Skin ids, tokens and icons by skin mesh index; the lobby list is
        /// SkinOrder, computed once so body and display agree.</summary>
        public static readonly string[] SkinIds = { "PainSkinDeva" };
        public static readonly string[] SkinTokens = { "PAIN_SKIN_DEFAULT" };
        public static readonly string[] SkinIcons = { "skin_deva" };
        public static int[] SkinOrder
        {
            get
            {
                // Computed once: index 0 always, then each later skin model that is available.
                if (skinOrder != null) return skinOrder;
                var order = new System.Collections.Generic.List<int> { 0 };
                for (int i = 1; i < Rigs.SkinModels.Length; i++)
                    if (Media.HasModel(Rigs.SkinModels[i])) order.Add(i);
                return skinOrder = order.ToArray();
            }
        }

        public static bool IsKid(int skin) => false;

        /// <summary>
        /// 0 until FollowSkin first runs.
        /// </summary>
        public int ShownSkin => shownSkin >= 0 ? shownSkin : 0;

        /// <summary>Dresses the rig in the selected skin (or SkinOverride).</summary>
        void FollowSkin()
        {
            // An override of 0 or more wins over the controller's selection.
            int want = SkinOverride;
            if (want < 0)
            {
                var c = GetComponent<ModelSkinController>();
                int[] order = SkinOrder;
                int i = c ? c.currentSkinIndex : 0;
                // The controller index is mapped through SkinOrder; an out-of-range index falls
                // back to skin 0.
                want = i >= 0 && i < order.Length ? order[i] : 0;
            }
            // Wear is called every frame, changed or not.
            if (Rig) Rigs.Wear(Rig, want);
            // Only a changed skin is logged.
            if (want != shownSkin)
            {
                shownSkin = want;
                if (Plugin.Log != null) Plugin.Log.LogInfo("PAIN_SKIN show skin=" + SkinIds[want] + " display=" + isDisplay + " override=" + SkinOverride);
            }
        }
    }
}
