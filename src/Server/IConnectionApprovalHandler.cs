/*
 * Declares server-side admission: judge a connection payload for a client id, then track connects
 * and disconnects.
 */
using HotelTogether.Networking;

namespace HotelTogether.Server
{
    public interface IConnectionApprovalHandler
    {
        AdmissionResult Evaluate(ConnectionPayload payload, ulong clientId);
        void OnClientConnected(ulong clientId, string playerId);
        void OnClientDisconnected(ulong clientId);
    }
}
