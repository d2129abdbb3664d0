using HotelTogether.Audio;
using HotelTogether.Core;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Rooms
{
    /// <summary>
    /// A room door. The server opens it for guests walking in and out and closes it on a room
    /// reset; every peer swings the panel and plays the sound from the replicated state.
    /// </summary>
    public class DoorController : NetworkBehaviour
    {
        [Tooltip("The door leaf, turned about its hinge when open.")]
        public Transform Panel;
        public float OpenAngle = 100f;

        public readonly NetworkVariable<bool> IsOpen =
            new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        public override void OnNetworkSpawn()
        {
            IsOpen.OnValueChanged += HandleOpenChanged;
            ApplyVisual(IsOpen.Value);
        }

        public override void OnNetworkDespawn()
        {
            IsOpen.OnValueChanged -= HandleOpenChanged;
        }

        public void ServerSetOpen(bool open)
        {
            if (IsServer) IsOpen.Value = open;
        }

        private void HandleOpenChanged(bool previous, bool current)
        {
            ApplyVisual(current);
            AudioManager.PlayAt(current ? SoundId.DoorOpen : SoundId.DoorClose, transform.position, 0.7f);
        }

        private void ApplyVisual(bool open)
        {
            if (Panel != null) Panel.localRotation = Quaternion.Euler(0f, open ? OpenAngle : 0f, 0f);
        }
    }
}
