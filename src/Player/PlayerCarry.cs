using HotelTogether.Audio;
using HotelTogether.Core;
using HotelTogether.Items;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Player
{
    /// <summary>
    /// The one large object a player holds in both arms (luggage, a trash bag), apart from the two
    /// item slots. The object stays spawned but hidden while carried; dropping puts it on the floor
    /// in front of the player. Only the server changes what is carried.
    /// </summary>
    public class PlayerCarry : NetworkBehaviour
    {
        [Tooltip("How far in front of the player a dropped object lands.")]
        public float DropDistance = 0.8f;

        public readonly NetworkVariable<CarryableType> CarriedType =
            new NetworkVariable<CarryableType>(CarryableType.None, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        /// <summary>The carried object; known on the server only.</summary>
        public CarryableObject Carried { get; private set; }

        private void Update()
        {
            // An object despawned from elsewhere (a failed request, the shift reset) empties the
            // player's arms.
            if (IsServer && IsSpawned && CarriedType.Value != CarryableType.None &&
                (Carried == null || !Carried.IsSpawned))
            {
                Carried = null;
                CarriedType.Value = CarryableType.None;
            }
        }

        public override void OnNetworkDespawn()
        {
            // A player who leaves puts the object down where they stood.
            if (IsServer)
            {
                PutDown();
            }
        }

        public bool ServerPickUp(CarryableObject target)
        {
            if (!IsServer || CarriedType.Value != CarryableType.None || target.IsCarried.Value)
            {
                return false;
            }

            Carried = target;
            target.IsCarried.Value = true;
            CarriedType.Value = target.Type;
            return true;
        }

        public void ServerDrop()
        {
            if (!IsServer || Carried == null)
            {
                return;
            }

            PutDown();
            CarriedType.Value = CarryableType.None;
        }

        /// <summary>Despawns the carried object (it was delivered or thrown away).</summary>
        public void ServerConsumeCarried()
        {
            if (!IsServer || Carried == null)
            {
                return;
            }

            CarryableObject consumed = Carried;
            Carried = null;
            CarriedType.Value = CarryableType.None;
            consumed.ServerDespawn();
        }

        private void PutDown()
        {
            if (Carried != null && Carried.IsSpawned)
            {
                Carried.transform.position = transform.position + transform.forward * DropDistance + Vector3.up * 0.25f;
                Carried.IsCarried.Value = false;
            }

            Carried = null;
        }

        /// <summary>G: the owner asks the server to drop the carried object.</summary>
        public void RequestDrop()
        {
            if (!IsSpawned || CarriedType.Value == CarryableType.None)
            {
                return;
            }

            DropRpc();
            AudioManager.Play(SoundId.Drop, 0.6f);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void DropRpc()
        {
            ServerDrop();
        }
    }
}
