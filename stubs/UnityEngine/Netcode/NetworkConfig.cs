// Stand-in for Netcode for GameObjects NetworkConfig, NetworkPrefabs, NetworkClient, NetworkSpawnManager and NetworkTime.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public bool ConnectionApproval;
        public byte[] ConnectionData = Array.Empty<byte>();
    }

    [Serializable]
    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    /// <summary>The registered prefabs. Nothing is synchronised, so the list is only kept.</summary>
    [Serializable]
    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> prefabs = new List<NetworkPrefab>();

        /// <summary>
        /// Always returns true and keeps duplicates; Netcode's Add validates the prefab and can
        /// return false.
        /// </summary>
        public bool Add(NetworkPrefab networkPrefab)
        {
            prefabs.Add(networkPrefab);
            return true;
        }
    }

    public class NetworkClient
    {
        public NetworkObject PlayerObject;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        private ulong nextNetworkObjectId = 1;

        internal ulong NextNetworkObjectId() => nextNetworkObjectId++;
    }

    public struct NetworkTime
    {
        public NetworkTime(double timeSec)
        {
            Time = timeSec;
        }

        public double Time { get; }
    }
}
