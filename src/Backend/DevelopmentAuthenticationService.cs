/*
 * Signs in without a backend by creating a local guest identity. AuthenticateAsync reuses a player
 * id saved in PlayerPrefs, creating it on first run, so the same id survives restarts. Login and
 * registration always fail with BackendUnavailable. SignOut drops only the in-memory identity and
 * keeps the saved id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Core;
using HotelTogether.Networking;
using UnityEngine;

namespace HotelTogether.Backend
{
    /// <summary>
    /// Development authentication with a persistent locally generated identity,
    /// so the game can be played without a backend.
    /// </summary>
    public class DevelopmentAuthenticationService : IAuthenticationService
    {
        private const string PlayerIdKey = "ht_dev_player_id";

        public bool IsAuthenticated => Identity != null && !Identity.IsExpired;
        public PlayerIdentity Identity { get; private set; }

        public Task<OperationResult> AuthenticateAsync(CancellationToken cancellation = default)
        {
            string playerId = PlayerPrefs.GetString(PlayerIdKey, string.Empty);
            if (string.IsNullOrEmpty(playerId))
            {
                // Cut to 16 characters: "dev-" followed by the first 12 hex digits of a new GUID.
                playerId = ("dev-" + Guid.NewGuid().ToString("N")).Substring(0, 16);
                PlayerPrefs.SetString(PlayerIdKey, playerId);
                PlayerPrefs.Save();
            }

            Identity = new PlayerIdentity
            {
                PlayerId = playerId,
                DisplayName = GameSettings.ResolvePlayerName(0),
                AccessToken = "dev." + playerId,
                ExpiresAtUtc = DateTime.UtcNow.AddHours(12),
                IsGuestIdentity = true
            };
            return Task.FromResult(OperationResult.Ok());
        }

        public Task<OperationResult> LoginAsync(string usernameOrEmail, string password, CancellationToken cancellation = default)
        {
            return Task.FromResult(OperationResult.Fail(NetworkErrorCode.BackendUnavailable, "No backend configured."));
        }

        public Task<OperationResult> RegisterAsync(string username, string email, string password, string displayName, CancellationToken cancellation = default)
        {
            return Task.FromResult(OperationResult.Fail(NetworkErrorCode.BackendUnavailable, "No backend configured."));
        }

        public void SignOut()
        {
            Identity = null;
        }
    }
}
