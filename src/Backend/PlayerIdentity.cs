/*
 * Plain mutable record of the signed-in player, filled by the authentication services. IsExpired
 * compares ExpiresAtUtc with the current UTC time and already counts the exact instant as expired.
 */
using System;

namespace HotelTogether.Backend
{
    /// <summary>
    /// The local player's authenticated identity.
    /// </summary>
    public class PlayerIdentity
    {
        public string PlayerId;
        public string DisplayName;
        public string AccessToken;
        public string Username;
        public DateTime ExpiresAtUtc;
        public bool IsGuestIdentity;

        public bool IsExpired => DateTime.UtcNow >= ExpiresAtUtc;
    }
}
