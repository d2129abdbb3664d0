using HotelTogether.Audio;
using HotelTogether.Core;
using HotelTogether.Interaction;
using HotelTogether.Player;
using HotelTogether.Requests;
using Unity.Netcode;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// The bin where trash bags go. A bag from a room resolves that room's trash pickup request;
    /// a bag with no room (the trash overflow) or no live request is simply thrown away.
    /// </summary>
    public class TrashDisposal : NetworkBehaviour, IInteractable
    {
        public InteractionInfo Describe(PlayerInteractor interactor)
        {
            if (interactor == null || interactor.CarriedType != CarryableType.TrashBag)
            {
                return InteractionInfo.Unavailable;
            }

            return InteractionInfo.Press("Throw the trash bag away");
        }

        public void OnInteract(PlayerInteractor interactor)
        {
            if (!IsSpawned || interactor == null || interactor.CarriedType != CarryableType.TrashBag)
            {
                return;
            }

            DisposeRpc();
            AudioManager.PlayAt(SoundId.Drop, transform.position, 0.6f);
        }

        public void OnHoldStarted(PlayerInteractor interactor)
        {
        }

        public void OnHoldCancelled(PlayerInteractor interactor)
        {
        }

        [Rpc(SendTo.Server)]
        private void DisposeRpc(RpcParams rpcParams = default)
        {
            if (!PlayerLookup.TryGetPlayerObject(NetworkManager, rpcParams.Receive.SenderClientId, out var playerObject))
            {
                return;
            }

            var carry = playerObject.GetComponent<PlayerCarry>();
            if (carry == null || carry.CarriedType.Value != CarryableType.TrashBag)
            {
                return;
            }

            // Resolving the room's request consumes the bag; otherwise it is consumed here.
            int room = carry.Carried != null ? carry.Carried.OriginRoomIndex : -1;
            var manager = RequestManager.Instance;
            if (room >= 0 && manager != null && manager.TryGetDisposalRequestForRoom(room, out var request) &&
                manager.ServerTryResolve(request.Id, playerObject, RequestResolution.Disposal))
            {
                return;
            }

            carry.ServerConsumeCarried();
        }
    }
}
