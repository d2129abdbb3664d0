using System;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Networking;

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

    /// <summary>
    /// Authentication contract for the local player: account sign-in,
    /// registration and a restored or guest identity with a bearer token.
    /// </summary>
    public interface IAuthenticationService
    {
        bool IsAuthenticated { get; }
        PlayerIdentity Identity { get; }

        /// <summary>Restores a previous sign-in or obtains a new identity.</summary>
        Task<OperationResult> AuthenticateAsync(CancellationToken cancellation = default);

        /// <summary>Sign in with a persistent username or email account.</summary>
        Task<OperationResult> LoginAsync(string usernameOrEmail, string password, CancellationToken cancellation = default);

        /// <summary>Create a username/password account.</summary>
        Task<OperationResult> RegisterAsync(string username, string email, string password, string displayName, CancellationToken cancellation = default);

        void SignOut();
    }
}
