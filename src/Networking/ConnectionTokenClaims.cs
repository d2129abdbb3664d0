using System;

namespace HotelTogether.Networking
{
    /// <summary>
    /// The signed content of a join token: which player may join which session, until when,
    /// and whether that player owns the session. The nonce makes each token unique.
    /// </summary>
    [Serializable]
    public class ConnectionTokenClaims
    {
        public string SessionId;
        public string PlayerId;
        public long ExpiresAtUnix;
        public string Nonce;
        public bool IsSessionOwner;

        public DateTime ExpiresAtUtc => DateTimeOffset.FromUnixTimeSeconds(ExpiresAtUnix).UtcDateTime;
    }
}
