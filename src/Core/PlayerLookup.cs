using HotelTogether.Player;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Core
{
    /// <summary>
    /// Shared, validated lookups for client RPCs received by the host. Centralising them keeps the
    /// interaction system from sprinkling GetComponent/FindObjectOfType calls and tag checks around
    /// the codebase. Every method assumes its input is untrusted: clients can send arbitrary
    /// NetworkObjectReferences and client ids, so resolved objects must be confirmed before use.
    /// </summary>
    public static class PlayerLookup
    {
        /// <summary>
        /// Resolve a connected client's player object on the server. Returns false for unknown
        /// client ids, connections that have not spawned a player yet, or a non-server manager.
        /// </summary>
        public static bool TryGetPlayerObject(NetworkManager manager, ulong clientId, out NetworkObject playerObject)
        {
            playerObject = null;
            // Only the server's ConnectedClients holds every client, so any non-server manager is
            // refused.
            if (manager == null || !manager.IsServer)
            {
                return false;
            }

            NetworkClient client;
            // A client that is connected but has no player object spawned yet fails here, as does
            // an unknown id.
            if (!manager.ConnectedClients.TryGetValue(clientId, out client) || client.PlayerObject == null)
            {
                return false;
            }

            playerObject = client.PlayerObject;
            return true;
        }

        /// <summary>
        /// True when the connected client's current inventory contains the requested item.
        /// Used to confirm an item hand-off on the server.
        /// </summary>
        public static bool SenderHasItem(NetworkManager manager, ulong clientId, ItemType item)
        {
            NetworkObject playerObject;
            if (!TryGetPlayerObject(manager, clientId, out playerObject))
            {
                return false;
            }

            PlayerInventory inventory = playerObject.GetComponent<PlayerInventory>();
            // A player object without PlayerInventory counts as not holding the item.
            return inventory != null && inventory.ServerHasItem(item);
        }

        /// <summary>
        /// Resolve a NetworkObjectReference received from a client AND verify it belongs to the
        /// sender. A client may only act through its own player object.
        /// </summary>
        /// <param name="reference">Reference taken from an incoming RPC.</param>
        /// <param name="senderClientId">Authenticated sender id from the RPC parameters.</param>
        /// <param name="playerObject">Resolved, owner-verified player object when successful.</param>
        public static bool TryResolveSenderObject(NetworkObjectReference reference, ulong senderClientId, out NetworkObject playerObject)
        {
            // TryGet fails for references to objects that are not spawned. playerObject is reset
            // to null on every failure path, so the out value is never a half-resolved object.
            if (!reference.TryGet(out playerObject, null) || playerObject == null)
            {
                playerObject = null;
                return false;
            }

            // An object is accepted only when its owner is the sender. This rejects other players'
            // objects and server-owned objects, unless the sender is the server itself.
            if (playerObject.OwnerClientId != senderClientId)
            {
                playerObject = null;
                return false;
            }

            return true;
        }
    }
}
