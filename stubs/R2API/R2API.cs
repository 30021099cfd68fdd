// Stand-in for R2API (not referenced): PrefabAPI, LanguageAPI, SoundAPI and the network-compatibility attribute.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace R2API
{
    public static partial class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";
        public static readonly List<GameObject> NetworkedPrefabs = new List<GameObject>();
        // The clone stays a prefab: it lives under the inactive prefab holder, so no lifecycle runs on it.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            var clone = UnityEngine.Object.Instantiate(g, StandIn.Prefabs.Holder.transform);
            clone.name = nameToSet;
            if (registerNetwork)
            {
                if (clone.GetComponent<NetworkIdentity>() == null) clone.AddComponent<NetworkIdentity>();
                NetworkedPrefabs.Add(clone);
            }
            return clone;
        }
    }

    public static partial class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        public static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        public static void Add(string key, string value) { Tokens[key] = value; }
    }

    public static partial class SoundAPI
    {
        public const string PluginGUID = "com.bepis.r2api.sound";
        public static partial class SoundBanks
        {
            public static readonly List<uint> Loaded = new List<uint>();
            // A Wwise bank starts with its BKHD chunk: tag, chunk size, bank version, bank id.
            public static uint Add(byte[] bank)
            {
                // Only the header is read and the id listed; nothing reaches Wwise, whereas R2API
                // loads the bank into AkSoundEngine and returns that bank id.
                if (bank.Length < 16 || bank[0] != 'B' || bank[1] != 'K' || bank[2] != 'H' || bank[3] != 'D') return 0;
                uint id = BinaryPrimitives.ReadUInt32LittleEndian(bank.AsSpan(12));
                Loaded.Add(id);
                return id;
            }
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod, BreaksMultiplayer }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public partial class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod,
            VersionStrictness versionStrictness = VersionStrictness.DifferentModVersionsAreOk)
        {
            CompatibilityLevel = compatibility; VersionStrictness = versionStrictness;
        }
    }
}
