using System.Collections.Generic;
using HotelTogether.Audio;
using HotelTogether.Core;
using HotelTogether.Interaction;
using HotelTogether.Player;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Items
{
    /// <summary>
    /// A large prop a player picks up in both arms: lost luggage, a trash bag. It stays spawned
    /// while carried, with its Visual child (mesh and collider) hidden on every peer.
    /// </summary>
    public class CarryableObject : NetworkBehaviour, IInteractable
    {
        public CarryableType Type = CarryableType.Luggage;

        [Tooltip("Child holding the mesh and collider; hidden while the object is carried.")]
        public GameObject Visual;

        /// <summary>Room the prop was spawned for, or -1 (trash overflow). A plain field set before Spawn.</summary>
        public int OriginRoomIndex = -1;

        /// <summary>The same room for clients, written by the server after Spawn.</summary>
        public readonly NetworkVariable<int> RoomIndex =
            new NetworkVariable<int>(-1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> IsCarried =
            new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        /// <summary>Every spawned carryable, so a reset can clear them all.</summary>
        private static readonly List<CarryableObject> Spawned = new List<CarryableObject>();

        public override void OnNetworkSpawn()
        {
            Spawned.Add(this);
            IsCarried.OnValueChanged += HandleCarriedChanged;
            ApplyVisual();
        }

        public override void OnNetworkDespawn()
        {
            Spawned.Remove(this);
            IsCarried.OnValueChanged -= HandleCarriedChanged;
        }

        private void HandleCarriedChanged(bool previous, bool current)
        {
            ApplyVisual();
        }

        private void ApplyVisual()
        {
            if (Visual != null)
            {
                Visual.SetActive(!IsCarried.Value);
            }
        }

        public void ServerSetRoomIndex(int roomIndex)
        {
            if (IsServer)
            {
                RoomIndex.Value = roomIndex;
            }
        }

        public void ServerDespawn()
        {
            if (IsServer && IsSpawned)
            {
                NetworkObject.Despawn(true);
            }
        }

        /// <summary>Despawns every carryable (shift start, return to the lobby). Server only.</summary>
        public static void ServerDespawnAll()
        {
            // Walks backwards because each despawn removes its own entry.
            for (int i = Spawned.Count - 1; i >= 0; i--)
            {
                Spawned[i].ServerDespawn();
            }
        }

        // ---------------------------------------------------------- IInteractable
        public InteractionInfo Describe(PlayerInteractor interactor)
        {
            if (interactor == null || IsCarried.Value)
            {
                return InteractionInfo.Unavailable;
            }

            if (interactor.CarriedType != CarryableType.None)
            {
                return new InteractionInfo
                {
                    Available = true,
                    Prompt = "Arms full (G drops the " + ItemVisuals.GetDisplayName(interactor.CarriedType).ToLowerInvariant() + ")",
                    Mode = InteractionMode.Press
                };
            }

            string room = RoomIndex.Value >= 0 ? " of Room " + (RoomIndex.Value + 1) : string.Empty;
            return InteractionInfo.Press("Pick up the " + ItemVisuals.GetDisplayName(Type).ToLowerInvariant() + room);
        }

        public void OnInteract(PlayerInteractor interactor)
        {
            // Client-side pre-check only; the server checks again that both are free.
            if (!IsSpawned || interactor == null || interactor.CarriedType != CarryableType.None)
            {
                return;
            }

            PickUpRpc();
            AudioManager.PlayAt(SoundId.PickUp, transform.position, 0.6f);
        }

        public void OnHoldStarted(PlayerInteractor interactor)
        {
        }

        public void OnHoldCancelled(PlayerInteractor interactor)
        {
        }

        [Rpc(SendTo.Server)]
        private void PickUpRpc(RpcParams rpcParams = default)
        {
            if (!PlayerLookup.TryGetPlayerObject(NetworkManager, rpcParams.Receive.SenderClientId, out var playerObject))
            {
                return;
            }

            playerObject.GetComponent<PlayerCarry>()?.ServerPickUp(this);
        }
    }
}
