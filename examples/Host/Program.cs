// The start of the plug-in on the stand-in host: the loader loads PainMod.dll (Plugin.Awake), the
// game loads its content and raises onLoad, a stage with ground starts, Pain is spawned for the
// local player, and two seconds of frames run. The log goes to the console.
using System;
using System.IO;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Navigation;
using UnityEngine;

BepInEx.Paths.ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "PainMod.dll"));
new GameObject("RoR2Application").AddComponent<RoR2Application>();

GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
ground.layer = LayerIndex.world.intVal;
ground.transform.position = new Vector3(0f, -0.5f, 0f);
ground.transform.localScale = new Vector3(400f, 1f, 400f);
SceneInfo scene = new GameObject("SceneInfo").AddComponent<SceneInfo>();
scene.groundNodes = ScriptableObject.CreateInstance<NodeGraph>();
scene.groundNodes.SetNodes(new[] { new Vector3(0f, 0f, 0f), new Vector3(10f, 0f, 10f), new Vector3(-10f, 0f, 10f) });

LocalUser user = LocalUserManager.AddUser(new UserProfile { fileName = "host" });
GameObject userObject = new GameObject("NetworkUser");
userObject.SetActive(false);
userObject.AddComponent<NetworkUser>().localUser = user;
userObject.SetActive(true);
CharacterMaster master = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/PlayerMaster")).GetComponent<CharacterMaster>();
master.bodyPrefab = SurvivorCatalog.GetSurvivorDef(SurvivorCatalog.FindSurvivorIndex("Pain")).bodyPrefab;
master.GetComponent<PlayerCharacterMasterController>().networkUser = user.currentNetworkUser;
CharacterBody body = master.SpawnBody(new Vector3(0f, 1f, 0f), Quaternion.identity);
GameObject rig = new GameObject("CameraRig");
rig.SetActive(false);
rig.AddComponent<CameraRigController>().localUserViewer = user;
rig.SetActive(true);

StandIn.Driver.Step(2f);
Console.WriteLine("HOST body=" + body.name + " health=" + body.healthComponent.health + "/" + body.maxHealth + " at=" + body.transform.position);
return body && body.healthComponent.alive ? 0 : 1;
