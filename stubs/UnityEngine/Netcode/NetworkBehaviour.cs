// Stand-in for Netcode for GameObjects NetworkBehaviour: the network state of its NetworkObject and the spawn and despawn messages.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// IsSpawned, IsServer and IsOwner read false until the object spawns, and again after
    /// OnNetworkDespawn has run.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private static readonly RpcTarget rpcTarget = new RpcTarget();

        private NetworkObject networkObject;
        private bool networkActive;

        public NetworkObject NetworkObject
        {
            get
            {
                if (ReferenceEquals(networkObject, null))
                {
                    networkObject = GetComponentInParent<NetworkObject>();
                }

                return networkObject;
            }
        }

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public RpcTarget RpcTarget => rpcTarget;
        public bool IsSpawned => networkActive && networkObject.IsSpawned;
        public bool IsServer => networkActive && NetworkManager.IsServer;
        public bool IsOwner => networkActive && networkObject.IsOwner;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnNetworkDespawn()
        {
        }

        /// <summary>Destroying a behaviour of a spawned object despawns the object first.</summary>
        public virtual void OnDestroy()
        {
            if (networkActive && networkObject.IsSpawned)
            {
                networkObject.DespawnInternal(false);
            }
        }

        internal void InternalOnNetworkSpawn(NetworkObject owner)
        {
            networkObject = owner;
            networkActive = true;
            RunMessage(OnNetworkSpawn);
        }

        internal void InternalOnNetworkDespawn()
        {
            RunMessage(OnNetworkDespawn);
            networkActive = false;
        }

        private void RunMessage(Action message)
        {
            try
            {
                message();
            }
            catch (Exception e)
            {
                Debug.LogException(e, this);
            }
        }
    }
}
