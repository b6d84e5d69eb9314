// Stand-in for R2API (namespaces R2API and R2API.Utils): prefab cloning, language tokens, stat
// hooks, sound banks and the network compatibility attribute. A plain stand-in written for this
// project from the plug-in's calls.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class PrefabAPI
    {
        /// <summary>A copy kept under the inactive prefab holder, so it never runs; registered as
        /// a network prefab when asked.</summary>
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            // This clone only gets a NetworkIdentity and is never registered as a network prefab,
            // unlike R2API, where registerNetwork also registers the clone for spawning over the
            // network.
            GameObject clone = UnityEngine.Object.Instantiate(g, GamePrefabs.Holder, false);
            clone.name = nameToSet;
            var id = clone.GetComponent<UnityEngine.Networking.NetworkIdentity>();
            if (registerNetwork && !id) clone.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            return clone;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) { Language.strings[key] = value; }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseShieldAdd, baseRegenAdd, regenMultAdd, baseMoveSpeedAdd, moveSpeedMultAdd,
                moveSpeedReductionMultAdd, baseJumpPowerAdd, jumpPowerMultAdd, baseDamageAdd, damageMultAdd, baseAttackSpeedAdd,
                attackSpeedMultAdd, critAdd, armorAdd;
            public int jumpCountAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            if (GetStatCoefficients != null)
                foreach (StatHookEventHandler h in GetStatCoefficients.GetInvocationList())
                {
                    try { h(body, args); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            return args;
        }
    }

    public static class SoundAPI
    {
        public static class SoundBanks
        {
            public static readonly List<byte[]> loaded = new List<byte[]>();
            /// <summary>
            /// Only keeps the bytes and returns the list count as the id, while R2API loads the
            /// bank into Wwise and returns the bank id Wwise gives.
            /// </summary>
            public static uint Add(byte[] bank) { loaded.Add(bank); return (uint)loaded.Count; }
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }
    }
}
