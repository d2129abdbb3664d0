using System;

namespace HotelTogether.Networking
{
    /// <summary>
    /// What a client sends as Netcode connection data, as JsonUtility JSON. The token is
    /// authoritative; playerId and displayName are the client's own claims.
    /// </summary>
    [Serializable]
    public class ConnectionPayload
    {
        public string token;
        public string sessionId;
        public string playerId;
        public string displayName;
    }
}
