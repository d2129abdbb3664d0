using HotelTogether.Core;
using Unity.Netcode;

namespace HotelTogether.Events
{
    public partial class ChaosEventManager
    {
        /// <summary>Tells every peer that an event started or ended; the HUD's chaos banner listens.</summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void AnnounceRpc(ChaosEventType type, bool started)
        {
            if (started)
            {
                EventStarted?.Invoke(type);
            }
            else
            {
                EventEnded?.Invoke(type);
            }
        }
    }
}
