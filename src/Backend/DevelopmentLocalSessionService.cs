/*
 * Serves sessions without any network calls; every method answers synchronously. Create, join, get
 * and reconnect all go through Build, which packs the configured local host and port with a
 * connection token freshly signed by the config's local key. The identity comes from the supplied
 * delegate at call time, so a player who signs in later is picked up on the next call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Config;
using HotelTogether.Networking;

namespace HotelTogether.Backend
{
    /// <summary>
    /// Development-only session provider that points at a dedicated server you
    /// start yourself. It mints tokens with the local signing key from the
    /// environment config, so the server must run with that same key.
    ///
    /// ServiceFactory only uses it when local sessions are allowed and the
    /// build permits development mode.
    /// </summary>
    public class DevelopmentLocalSessionService : ISessionService
    {
        readonly EnvironmentConfig _config;
        /// <summary>
        /// Invoked on each Build rather than once, so the current identity is used. A null delegate
        /// or a null result makes Build fail with AuthFailed.
        /// </summary>
        readonly Func<PlayerIdentity> _identity;

        public DevelopmentLocalSessionService(EnvironmentConfig config,
            Func<PlayerIdentity> identity)
        {
            _config = config;
            _identity = identity;
        }

        public string ProviderName => "local-development";
        public bool RequiresAuthentication => false;

        /// <summary>
        /// region, maxPlayers and cancellation are ignored, and the session id is always HT-LOCAL.
        /// </summary>
        public Task<SessionResult> CreateSessionAsync(string region,
            int maxPlayers, IProgress<string> progress,
            CancellationToken cancellation = default)
        {
            progress?.Report("Connecting to your local server...");
            return Task.FromResult(Build("HT-LOCAL"));
        }

        public Task<SessionResult> JoinSessionAsync(string sessionIdOrJoinCode,
            IProgress<string> progress, CancellationToken cancellation = default)
        {
            progress?.Report("Connecting to your local server...");
            // A blank code falls back to HT-LOCAL. Otherwise the trimmed code becomes both the
            // session id and the join code.
            return Task.FromResult(Build(
                string.IsNullOrWhiteSpace(sessionIdOrJoinCode)
                    ? "HT-LOCAL"
                    : sessionIdOrJoinCode.Trim()));
        }

        public Task<SessionResult> GetSessionAsync(string sessionId,
            CancellationToken cancellation = default) =>
            Task.FromResult(Build(sessionId));

        public Task<SessionResult> ReconnectAsync(string sessionId,
            CancellationToken cancellation = default) =>
            Task.FromResult(Build(sessionId));

        /// <summary>
        /// Nothing is held locally, so leaving always succeeds.
        /// </summary>
        public Task<OperationResult> LeaveSessionAsync(string sessionId,
            CancellationToken cancellation = default) =>
            Task.FromResult(OperationResult.Ok());

        SessionResult Build(string sessionId)
        {
            var identity = _identity?.Invoke();
            if (identity == null)
            {
                return SessionResult.Fail(NetworkErrorCode.AuthFailed,
                    "No local identity.");
            }
            // The token lasts ten minutes, after which ConnectionInfo.IsUsable turns false. The
            // nonce is the first 8 hex digits of a new GUID, and every caller is marked as session
            // owner.
            var claims = new ConnectionTokenClaims
            {
                SessionId = sessionId,
                PlayerId = identity.PlayerId,
                ExpiresAtUnix = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds(),
                Nonce = Guid.NewGuid().ToString("N").Substring(0, 8),
                IsSessionOwner = true
            };
            // MaxPlayers is fixed at 4 and PlayerCount at 0, whatever the caller asked for.
            var session = new SessionDescriptor
            {
                SessionId = sessionId,
                JoinCode = sessionId,
                State = "ready",
                Region = "dev-local",
                MaxPlayers = 4,
                PlayerCount = 0,
                OwnerPlayerId = identity.PlayerId,
                Connection = new ConnectionInfo
                {
                    Host = _config.LocalServerHost,
                    Port = _config.LocalServerPort,
                    ConnectionToken = ConnectionToken.Issue(
                        _config.LocalTokenSigningKey, claims),
                    ExpiresAtUtc = claims.ExpiresAtUtc,
                    ServerInstanceId = "local"
                }
            };
            return SessionResult.Ok(session);
        }
    }
}
