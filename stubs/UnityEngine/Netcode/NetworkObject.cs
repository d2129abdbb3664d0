// Stand-in for Netcode for GameObjects NetworkObject and NetworkObjectReference: spawn, despawn and ownership on the server of this process.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        private NetworkManager networkManager;
        private NetworkBehaviour[] behaviours = Array.Empty<NetworkBehaviour>();
        private bool isSpawned;
        private bool isPlayerObject;
        private ulong ownerClientId;
        private ulong networkObjectId;

        public NetworkManager NetworkManager => networkManager != null ? networkManager : NetworkManager.Singleton;
        public bool IsSpawned => isSpawned;
        public bool? IsSceneObject { get; internal set; }
        public ulong OwnerClientId => ownerClientId;
        public ulong NetworkObjectId => networkObjectId;
        public bool IsOwner => NetworkManager != null && ownerClientId == NetworkManager.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored here, while Netcode destroys an object spawned with it set
        /// when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnInternal(NetworkManager, NetworkManager.ServerClientId, false, false);

        /// <summary>
        /// Registers the object, then calls OnNetworkSpawn on its behaviours in component order. An
        /// exception in one behaviour is logged and the others still spawn.
        /// </summary>
        internal void SpawnInternal(NetworkManager manager, ulong ownerClientId, bool playerObject, bool sceneObject)
        {
            if (manager == null || !manager.IsServer)
            {
                // Netcode throws its NotServerException here, not InvalidOperationException.
                throw new InvalidOperationException("Only the server can spawn NetworkObjects.");
            }

            if (isSpawned)
            {
                // Netcode throws its SpawnStateException here.
                throw new InvalidOperationException("Object is already spawned.");
            }

            networkManager = manager;
            this.ownerClientId = ownerClientId;
            isPlayerObject = playerObject;
            IsSceneObject = sceneObject;
            networkObjectId = manager.SpawnManager.NextNetworkObjectId();
            manager.SpawnManager.SpawnedObjects[networkObjectId] = this;
            isSpawned = true;
            if (playerObject && manager.ConnectedClients.TryGetValue(ownerClientId, out NetworkClient client))
            {
                client.PlayerObject = this;
            }

            var own = new List<NetworkBehaviour>();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.NetworkObject == this)
                {
                    own.Add(behaviour);
                }
            }

            behaviours = own.ToArray();
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                behaviour.InternalOnNetworkSpawn(this);
            }
        }

        /// <summary>
        /// There is no server check here, while Netcode throws NotServerException when a client
        /// calls Despawn.
        /// </summary>
        public void Despawn(bool destroy = true)
        {
            if (isSpawned)
            {
                DespawnInternal(destroy);
            }
        }

        /// <summary>Unregisters the object and calls OnNetworkDespawn on its behaviours; IsSpawned is already false then.</summary>
        internal void DespawnInternal(bool destroy)
        {
            isSpawned = false;
            networkManager.SpawnManager.SpawnedObjects.Remove(networkObjectId);
            if (isPlayerObject && networkManager.ConnectedClients.TryGetValue(ownerClientId, out NetworkClient client) && ReferenceEquals(client.PlayerObject, this))
            {
                client.PlayerObject = null;
            }

            foreach (NetworkBehaviour behaviour in behaviours)
            {
                behaviour.InternalOnNetworkDespawn();
            }

            isPlayerObject = false;
            if (destroy)
            {
                Destroy(gameObject);
            }
        }

        /// <summary>Destroying a spawned object despawns it.</summary>
        private void OnDestroy()
        {
            if (isSpawned)
            {
                DespawnInternal(false);
            }
        }
    }

    public struct NetworkObjectReference : IEquatable<NetworkObjectReference>
    {
        private ulong networkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                throw new ArgumentNullException(nameof(networkObject));
            }

            if (!networkObject.IsSpawned)
            {
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            }

            networkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager != null ? networkManager : NetworkManager.Singleton;
            networkObject = null;
            return networkManager != null && networkManager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out networkObject);
        }

        public bool Equals(NetworkObjectReference other) => networkObjectId == other.networkObjectId;
        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);
        public override int GetHashCode() => networkObjectId.GetHashCode();

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
    }
}
