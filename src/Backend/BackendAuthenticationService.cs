/*
 * Signs the player in against the session backend and keeps the resulting identity.
 * AuthenticateAsync tries a remembered account first, then a guest login when the environment
 * allows it. LoginAsync, RegisterAsync and the guest path each post to an auth endpoint through
 * the shared BackendClient and hand the reply to ApplyAuthResult. ApplyAuthResult is the one place
 * that builds the PlayerIdentity, installs its token as the client's bearer authorization, records
 * the remembered username and copies the display name into GameSettings. SignOut undoes the
 * identity, the client authorization and the saved keys.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Networking;
using UnityEngine;

namespace HotelTogether.Backend
{
    /// <summary>
    /// Production authentication against the session backend: username/password
    /// accounts, a remembered username across restarts and an optional guest login.
    /// </summary>
    public class BackendAuthenticationService : IAuthenticationService
    {
        /// <summary>
        /// These are PlayerPrefs keys. SignOut deletes all three, so the next AuthenticateAsync
        /// cannot reuse an account.
        /// </summary>
        private const string SavedUserKey = "ht_saved_username";
        private const string SavedPassKey = "ht_saved_password";
        private const string RememberKey = "ht_remember_login";

        /// <summary>
        /// This client is shared. ApplyAuthResult writes the access token into it, so later calls
        /// on the same client are authorized as this player.
        /// </summary>
        private readonly BackendClient _client;
        /// <summary>
        /// Supplies a provider name and proof for guest login. It may be null, in which case the
        /// guest request uses provider "guest" with an empty proof.
        /// </summary>
        private readonly Func<Task<(string provider, string proof)>> _guestProofProvider;

        public BackendAuthenticationService(
            BackendClient client,
            Func<Task<(string provider, string proof)>> guestProofProvider)
        {
            _client = client;
            _guestProofProvider = guestProofProvider;
        }

        /// <summary>
        /// False before any successful sign-in, after SignOut, and once ExpiresAtUtc has passed.
        /// Expiry does not clear Identity.
        /// </summary>
        public bool IsAuthenticated => Identity != null && !Identity.IsExpired;
        public PlayerIdentity Identity { get; private set; }

        public async Task<OperationResult> AuthenticateAsync(CancellationToken cancellation = default)
        {
            if (_client == null)
            {
                return OperationResult.Fail(NetworkErrorCode.BackendUnavailable, "No backend client.");
            }

            // Prefer a remembered username/password account over a guest.
            if (PlayerPrefs.GetInt(RememberKey, 0) == 1)
            {
                string user = PlayerPrefs.GetString(SavedUserKey, string.Empty);
                string pass = PlayerPrefs.GetString(SavedPassKey, string.Empty);
                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass))
                {
                    // A failed remembered login is not returned. Control falls through to the
                    // guest path or the final sign-in prompt, so the caller only sees the later
                    // outcome.
                    OperationResult login = await LoginAsync(user, pass, cancellation);
                    if (login.Success)
                    {
                        return login;
                    }
                }
            }

            // Guest login needs an EnvironmentConfig instance with GuestLoginEnabled. With no
            // instance loaded, the call ends with AuthFailed.
            EnvironmentConfig environment = EnvironmentConfig.Instance;
            if (environment != null && environment.GuestLoginEnabled)
            {
                return await GuestLoginAsync(cancellation);
            }

            return OperationResult.Fail(
                NetworkErrorCode.AuthFailed,
                "Sign in with username and password.");
        }

        public async Task<OperationResult> LoginAsync(string usernameOrEmail, string password, CancellationToken cancellation = default)
        {
            if (_client == null)
            {
                return OperationResult.Fail(NetworkErrorCode.BackendUnavailable, "No backend client.");
            }

            // Whitespace-only usernames are rejected here, but the password is only checked for
            // null or empty, so spaces in it are kept as typed.
            if (string.IsNullOrWhiteSpace(usernameOrEmail) || string.IsNullOrEmpty(password))
            {
                return OperationResult.Fail(NetworkErrorCode.AuthFailed, "Enter username/email and password.");
            }

            // The trimmed username is what gets sent, and it is also what gets remembered on
            // success.
            var request = new LoginRequest
            {
                usernameOrEmail = usernameOrEmail.Trim(),
                password = password,
                protocolVersion = 1,
                buildVersion = Application.version
            };

            ApiResult<AuthResponse> result = await _client.PostAsync<AuthResponse>("/auth/login", request, cancellation);
            return ApplyAuthResult(result, usernameOrEmail.Trim(), password, remember: true);
        }

        public async Task<OperationResult> RegisterAsync(string username, string email, string password, string displayName, CancellationToken cancellation = default)
        {
            if (_client == null)
            {
                return OperationResult.Fail(NetworkErrorCode.BackendUnavailable, "No backend client.");
            }

            // Null fields are sent as empty strings with no local checks. A blank display name
            // falls back to the resolved local player name.
            var request = new RegisterRequest
            {
                username = (username ?? string.Empty).Trim(),
                email = (email ?? string.Empty).Trim(),
                password = password ?? string.Empty,
                displayName = string.IsNullOrWhiteSpace(displayName)
                    ? GameSettings.ResolvePlayerName(0)
                    : displayName.Trim(),
                protocolVersion = 1,
                buildVersion = Application.version
            };

            ApiResult<AuthResponse> result = await _client.PostAsync<AuthResponse>("/auth/register", request, cancellation);
            // The display name is written to settings only after the backend accepts the
            // registration. ApplyAuthResult then overwrites it with the name on the returned
            // identity.
            if (result.Success)
            {
                GameSettings.SetPlayerName(request.displayName);
                GameSettings.Save();
            }

            // This passes the raw password argument, so a null or empty password means nothing is
            // remembered.
            return ApplyAuthResult(result, request.username, password, remember: true);
        }

        private async Task<OperationResult> GuestLoginAsync(CancellationToken cancellation)
        {
            string provider = "guest";
            string proof = string.Empty;
            // A provider that returns an empty name keeps "guest", but its proof is used as given,
            // even when null.
            if (_guestProofProvider != null)
            {
                (string givenProvider, string givenProof) = await _guestProofProvider();
                if (!string.IsNullOrEmpty(givenProvider))
                {
                    provider = givenProvider;
                }

                proof = givenProof;
            }

            var request = new AuthRequest
            {
                provider = provider,
                proof = proof,
                displayName = GameSettings.ResolvePlayerName(0),
                protocolVersion = 1,
                buildVersion = Application.version
            };

            ApiResult<AuthResponse> result = await _client.PostAsync<AuthResponse>("/auth", request, cancellation);
            // Guest logins pass no credentials and remember false, so the saved-login keys are
            // left as they were.
            return ApplyAuthResult(result, null, null, remember: false);
        }

        private OperationResult ApplyAuthResult(ApiResult<AuthResponse> result, string username, string password, bool remember)
        {
            // Failures keep the backend's error code and detail. Any previous Identity and client
            // token stay untouched.
            if (!result.Success)
            {
                GameLog.Warn($"[Auth] Failed: {result}");
                return OperationResult.Fail(result.Error, result.Detail);
            }

            // A reply lacking either the player id or the token is rejected before Identity
            // changes.
            if (string.IsNullOrEmpty(result.Value.playerId) || string.IsNullOrEmpty(result.Value.accessToken))
            {
                return OperationResult.Fail(NetworkErrorCode.AuthFailed, "Backend returned an incomplete identity.");
            }

            // A missing or unparseable expiresAt gives a six-hour lifetime from now. The identity
            // counts as a guest when the backend sends no username or the id starts with "gst-".
            Identity = new PlayerIdentity
            {
                PlayerId = result.Value.playerId,
                DisplayName = string.IsNullOrEmpty(result.Value.displayName) ? GameSettings.ResolvePlayerName(0) : result.Value.displayName,
                AccessToken = result.Value.accessToken,
                Username = result.Value.username,
                ExpiresAtUtc = ParseTimestamp(result.Value.expiresAt, TimeSpan.FromHours(6)),
                IsGuestIdentity = string.IsNullOrEmpty(result.Value.username) || result.Value.playerId.StartsWith("gst-")
            };

            // From here on, every request through the shared client carries this token under the
            // Bearer scheme, replacing any server key set earlier.
            _client.SetPlayerToken(Identity.AccessToken);

            if (remember && !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                // Only the username is kept; a password saved by an earlier build is removed.
                PlayerPrefs.SetInt(RememberKey, 1);
                PlayerPrefs.SetString(SavedUserKey, username);
                PlayerPrefs.DeleteKey(SavedPassKey);
                PlayerPrefs.Save();
            }

            // Keeps the saved local name in step with the name on the identity, which may be the
            // backend's or the local fallback.
            if (!string.IsNullOrEmpty(Identity.DisplayName))
            {
                GameSettings.SetPlayerName(Identity.DisplayName);
                GameSettings.Save();
            }

            return OperationResult.Ok();
        }

        public void SignOut()
        {
            // After this, requests go out without an Authorization header until a token is set
            // again.
            Identity = null;
            _client?.ClearAuthorization();
            PlayerPrefs.DeleteKey(RememberKey);
            PlayerPrefs.DeleteKey(SavedUserKey);
            PlayerPrefs.DeleteKey(SavedPassKey);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Static, so it works without an instance. Returns an empty string when no username is
        /// saved.
        /// </summary>
        public static string GetRememberedUsername()
        {
            return PlayerPrefs.GetString(SavedUserKey, string.Empty);
        }

        /// <summary>
        /// Strings without an offset are read as UTC, and an offset is converted, so a value ending
        /// in +02:00 comes back two hours earlier in UTC. Empty or unparseable input gives the
        /// current UTC time plus the fallback.
        /// </summary>
        internal static DateTime ParseTimestamp(string value, TimeSpan fallback)
        {
            if (!string.IsNullOrWhiteSpace(value)
                && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed))
            {
                return parsed;
            }

            return DateTime.UtcNow.Add(fallback);
        }
    }
}
