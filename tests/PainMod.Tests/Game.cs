// The tests' host: the plug-in started as the loader does, the game's content loaded, then for
// each test a fresh stage with ground, Pain for the local player with his camera, and beetles
// from the game's prefab. Keys are pressed through the stand-in's keyboard.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.Navigation;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PainMod.Tests
{
    public static class Game
    {
        public static readonly List<string> Log = new List<string>();
        public static List<string> BootLog;
        /// <summary>Damage dealt on the server since the stage started, by victim.</summary>
        public static readonly List<DamageReport> Hits = new List<DamageReport>();
        static readonly HashSet<GameObject> kept = new HashSet<GameObject>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static int users;
        public static LocalUser User;
        public static CameraRigController Rig;

        public static void Boot()
        {
            if (Plugin.Instance) return;
            BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "painmod-tests-" + Guid.NewGuid().ToString("N"));
            BepInEx.Logging.Logger.LogEvent += (s, e) => { lock (Log) Log.Add(e.Data + ""); };
            Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "PainMod.dll"));
            new GameObject("RoR2Application").AddComponent<RoR2Application>();
            GlobalEventManager.onServerDamageDealt += r => Hits.Add(r);
            Driver.Frame();
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) kept.Add(t.root.gameObject);
            BootLog = new List<string>(Log);
        }

        /// <summary>A fresh stage, and Pain spawned for a new local player at the origin,
        /// looking along +z.</summary>
        public static CharacterBody Start(UserProfile profile = null)
        {
            Boot();
            Clear();
            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.layer = LayerIndex.world.intVal;
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.transform.localScale = new Vector3(400f, 1f, 400f);
            SceneInfo scene = new GameObject("SceneInfo").AddComponent<SceneInfo>();
            scene.groundNodes = ScriptableObject.CreateInstance<NodeGraph>();
            var nodes = new List<Vector3>();
            for (int x = -40; x <= 40; x += 8)
                for (int z = -40; z <= 40; z += 8) nodes.Add(new Vector3(x, 0f, z));
            scene.groundNodes.SetNodes(nodes);

            User = LocalUserManager.AddUser(profile ?? new UserProfile { fileName = "test" + ++users });
            GameObject userObject = new GameObject("NetworkUser");
            userObject.SetActive(false);
            userObject.AddComponent<NetworkUser>().localUser = User;
            userObject.SetActive(true);
            GameObject rig = new GameObject("CameraRig");
            rig.SetActive(false);
            Rig = rig.AddComponent<CameraRigController>();
            Rig.localUserViewer = User;
            rig.SetActive(true);
            CharacterMaster master = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/PlayerMaster")).GetComponent<CharacterMaster>();
            master.bodyPrefab = Plugin.Body;
            master.GetComponent<PlayerCharacterMasterController>().networkUser = User.currentNetworkUser;
            CharacterBody body = master.SpawnBody(new Vector3(0f, 0.92f, 0f), Quaternion.identity);
            // No critical strikes, so that damage checks are exact.
            body.baseCrit = 0f;
            body.RecalculateStats();
            Aim(Vector3.forward);
            Driver.Step(0.2f);
            Log.Clear();
            Hits.Clear();
            return body;
        }

        /// <summary>A beetle of the monster team, spawned through its master.</summary>
        public static CharacterBody Beetle(Vector3 at)
        {
            CharacterMaster master = UnityEngine.Object.Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/BeetleMaster")).GetComponent<CharacterMaster>();
            return master.SpawnBody(at + Vector3.up * 0.72f, Quaternion.identity);
        }

        public static void Aim(Vector3 direction) { Rig.aimRotation = Quaternion.LookRotation(direction); }
        public static void Step(float seconds) { Driver.Step(seconds); }
        public static void Press(KeyCode key) { held.Add(key); Driver.Press(key); }
        public static void Release(KeyCode key) { held.Remove(key); Driver.Release(key); }

        /// <summary>Holds the key for the given seconds, releases it, then runs two frames: a
        /// frame is shorter than a fixed step, so two always hold one fixed step that sees the release.</summary>
        public static void Hold(KeyCode key, float seconds)
        {
            Press(key);
            Step(seconds);
            Release(key);
            Driver.Frame();
            Driver.Frame();
        }

        public static float DamageTo(CharacterBody victim)
        {
            float sum = 0f;
            foreach (DamageReport r in Hits) if (r.victimBody == victim) sum += r.damageDealt;
            return sum;
        }

        public static bool Logged(string text)
        {
            lock (Log) return Log.Exists(l => l.Contains(text));
        }

        static void Clear()
        {
            foreach (KeyCode k in new List<KeyCode>(held)) Release(k);
            LocalUserManager.ClearUsers();
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>())
                if (go && !go.transform.parent && !kept.Contains(go)) UnityEngine.Object.Destroy(go);
            Driver.Frame();
        }
    }
}
