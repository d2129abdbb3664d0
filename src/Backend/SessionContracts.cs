/*
 * Defines the session data the client passes around, plus the backend-backed session service that
 * fills it. Create and join post a request, then hand the returned session id to
 * WaitForAllocation. That method polls GetSessionAsync until it sees a ready session with a usable
 * connection, a terminal state, a hard error or the timeout. GetSessionAsync converts each
 * response into a SessionDescriptor through Map. Every outcome travels back as a SessionResult,
 * whose Success flag says whether Session or Error is meaningful.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Networking;

namespace HotelTogether.Backend
{
    /// <summary>
    /// Everything the client needs to open a NetworkManager connection:
    /// a host, a UDP port, and a token the server will verify.
    /// </summary>
    public class ConnectionInfo
    {
        public string Host;
        public int Port;
        public string ConnectionToken;
        /// <summary>
        /// A default value (DateTime.MinValue) makes IsUsable false.
        /// </summary>
        public DateTime ExpiresAtUtc;
        public string ServerInstanceId;

        /// <summary>
        /// Usable means a host, a positive port and an expiry still in the future by the UTC clock.
        /// </summary>
        public bool IsUsable =>
            !string.IsNullOrEmpty(Host) && Port > 0 &&
            DateTime.UtcNow < ExpiresAtUtc;

        public override string ToString() =>
            $"{Host}:{Port} server={ServerInstanceId} token={ConnectionToken?.Substring(0, Math.Min(4, ConnectionToken?.Length ?? 0))}...";
    }

    /// <summary>A backend-managed match/server session.</summary>
    public class SessionDescriptor
    {
        public string SessionId;
        public string JoinCode;
        public string State; // allocating, ready, running, ended, failed
        public string Region;
        public int MaxPlayers;
        public int PlayerCount;
        public string OwnerPlayerId;
        public ConnectionInfo Connection;

        /// <summary>
        /// State comparisons ignore case, and running counts as ready as well.
        /// </summary>
        public bool IsReady =>
            string.Equals(State, "ready", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(State, "running", StringComparison.OrdinalIgnoreCase);

        public bool IsFailed =>
            string.Equals(State, "failed", StringComparison.OrdinalIgnoreCase);

        public bool IsEnded =>
            string.Equals(State, "ended", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Outcome of session create/join/get calls.</summary>
    public readonly struct SessionResult
    {
        public readonly bool Success;
        public readonly SessionDescriptor Session;
        public readonly NetworkErrorCode Error;
        public readonly string Detail;

        /// <summary>
        /// The constructor is private, so results are made only through Ok and Fail, which keep
        /// Success, Session and Error consistent.
        /// </summary>
        SessionResult(bool success, SessionDescriptor session, NetworkErrorCode error, string detail)
        {
            Success = success;
            Session = session;
            Error = error;
            Detail = detail;
        }

        public static SessionResult Ok(SessionDescriptor session) =>
            new SessionResult(true, session, NetworkErrorCode.None, null);

        /// <summary>
        /// Session is always null on failure, and Detail is optional text.
        /// </summary>
        public static SessionResult Fail(NetworkErrorCode error, string detail = null) =>
            new SessionResult(false, null, error, detail);
    }

    /// <summary>
    /// Requests sessions/servers from the backend and returns connection info.
    /// Allocation is asynchronous on the backend: sessions start "allocating"
    /// and become "ready" once a dedicated server reports in, so this service
    /// also polls until the session is ready.
    /// </summary>
    public class BackendSessionService : ISessionService
    {
        readonly BackendClient _client;
        readonly float _allocationTimeoutSeconds;
        readonly float _pollIntervalSeconds;

        public BackendSessionService(BackendClient client,
            float allocationTimeoutSeconds = 45f, float pollIntervalSeconds = 1f)
        {
            _client = client;
            // The timeout has a 5-second floor, and the poll interval is kept between 0.25 and 5
            // seconds; for example, 0.1 becomes 0.25.
            _allocationTimeoutSeconds = UnityEngine.Mathf.Max(5f, allocationTimeoutSeconds);
            _pollIntervalSeconds = UnityEngine.Mathf.Clamp(pollIntervalSeconds, 0.25f, 5f);
        }

        public string ProviderName => "backend";
        public bool RequiresAuthentication => true;

        public async Task<SessionResult> CreateSessionAsync(string region,
            int maxPlayers, IProgress<string> progress,
            CancellationToken cancellation = default)
        {
            progress?.Report("Creating hotel...");
            // A blank region becomes auto, and maxPlayers is clamped to 1–8, so 12 becomes 8.
            var request = new CreateSessionRequest
            {
                region = string.IsNullOrWhiteSpace(region) ? "auto" : region,
                maxPlayers = UnityEngine.Mathf.Clamp(maxPlayers, 1, 8),
                protocolVersion = 1,
                buildVersion = UnityEngine.Application.version,
                buildChannel = "closed-beta",
                idempotencyKey = Guid.NewGuid().ToString("N")
            };
            // One key is generated per create call and sent both in the body and as
            // PostIdempotentAsync's key argument, so any repeat of this request carries the same
            // key.
            var created = await _client.PostIdempotentAsync<SessionResponse>(
                "/sessions", request, request.idempotencyKey,
                2, cancellation);
            if (!created.Success)
            {
                return SessionResult.Fail(created.Error, created.Detail);
            }
            // Creation returns before a server exists, so the final result comes from polling.
            return await WaitForAllocation(created.Value.sessionId, progress, cancellation);
        }

        public async Task<SessionResult> JoinSessionAsync(string sessionIdOrJoinCode,
            IProgress<string> progress, CancellationToken cancellation = default)
        {
            // Blank input fails locally as SessionNotFound without contacting the backend.
            if (string.IsNullOrWhiteSpace(sessionIdOrJoinCode))
            {
                return SessionResult.Fail(NetworkErrorCode.SessionNotFound,
                    "No session id or join code.");
            }
            progress?.Report("Finding the hotel...");
            var request = new JoinSessionRequest
            {
                sessionId = sessionIdOrJoinCode.Contains("-") ? null : sessionIdOrJoinCode.Trim(),
                joinCode = sessionIdOrJoinCode.Trim(),
                protocolVersion = 1,
                buildVersion = UnityEngine.Application.version,
                buildChannel = "closed-beta"
            };
            var joined = await _client.PostAsync<SessionResponse>(
                "/sessions/join", request, cancellation);
            if (!joined.Success)
            {
                return SessionResult.Fail(joined.Error, joined.Detail);
            }
            return await WaitForAllocation(joined.Value.sessionId, progress, cancellation);
        }

        public async Task<SessionResult> GetSessionAsync(string sessionId,
            CancellationToken cancellation = default)
        {
            var result = await _client.GetAsync<SessionResponse>(
                "/sessions/" + sessionId, cancellation);
            return result.Success
                ? SessionResult.Ok(Map(result.Value))
                : SessionResult.Fail(result.Error, result.Detail);
        }

        public Task<SessionResult> ReconnectAsync(string sessionId,
            CancellationToken cancellation = default) =>
            JoinSessionAsync(sessionId, null, cancellation);

        public async Task<OperationResult> LeaveSessionAsync(string sessionId,
            CancellationToken cancellation = default)
        {
            // A blank id means there is nothing to leave, so success is returned without a
            // request.
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                return OperationResult.Ok();
            }
            var result = await _client.PostAsync<EmptyResponse>(
                "/sessions/" + sessionId + "/leave", null, cancellation);
            return result.Success
                ? OperationResult.Ok()
                : OperationResult.Fail(result.Error, result.Detail);
        }

        /// <summary>
        /// Keeps polling until the session is ready, failed or ended, a non-network error arrives,
        /// or the waited time reaches the timeout.
        /// </summary>
        async Task<SessionResult> WaitForAllocation(string sessionId,
            IProgress<string> progress, CancellationToken cancellation)
        {
            float waited = 0f;
            progress?.Report("Starting a server...");
            // waited counts only the sleep intervals, not request time, so wall-clock time can
            // exceed the timeout. With the defaults of 45 s and 1 s, that allows up to 45 polls.
            while (waited < _allocationTimeoutSeconds)
            {
                if (cancellation.IsCancellationRequested)
                {
                    return SessionResult.Fail(NetworkErrorCode.Cancelled);
                }
                var state = await GetSessionAsync(sessionId, cancellation);
                if (state.Success)
                {
                    var session = state.Session;
                    if (session.IsFailed)
                    {
                        return SessionResult.Fail(NetworkErrorCode.AllocationFailed,
                            "The backend reported the session as failed.");
                    }
                    if (session.IsEnded)
                    {
                        return SessionResult.Fail(NetworkErrorCode.SessionEnded);
                    }
                    // A ready state alone is not enough: the connection must exist and its expiry
                    // must not have passed.
                    if (session.IsReady && session.Connection != null && session.Connection.IsUsable)
                    {
                        progress?.Report("Server ready.");
                        return SessionResult.Ok(session);
                    }
                    // Any other non-terminal state gets a generic waiting message.
                    progress?.Report(session.State == "allocating"
                        ? "Allocating a server..."
                        : "Waiting for the server...");
                }
                else if (state.Error == NetworkErrorCode.BackendUnavailable)
                {
                    // Network trouble isn't terminal while polling; keep trying
                    // until the allocation timeout fires.
                }
                else
                {
                    // Errors other than BackendUnavailable, such as a missing session, end polling
                    // at once.
                    return state;
                }
                // A cancel during this delay surfaces as the exception Task.Delay throws. A cancel
                // noticed at the top of the loop instead returns a Cancelled result.
                await Task.Delay(TimeSpan.FromSeconds(_pollIntervalSeconds), cancellation);
                waited += _pollIntervalSeconds;
            }
            return SessionResult.Fail(NetworkErrorCode.AllocationTimeout);
        }

        static SessionDescriptor Map(SessionResponse response)
        {
            var descriptor = new SessionDescriptor
            {
                SessionId = response.sessionId,
                JoinCode = response.joinCode,
                State = response.state,
                Region = response.region,
                MaxPlayers = response.maxPlayers,
                PlayerCount = response.playerCount,
                OwnerPlayerId = response.ownerPlayerId
            };
            // A missing connection or an empty host leaves Connection null, which
            // WaitForAllocation treats as not ready yet.
            if (response.connection != null &&
                !string.IsNullOrEmpty(response.connection.host))
            {
                descriptor.Connection = new ConnectionInfo
                {
                    Host = response.connection.host,
                    Port = response.connection.port,
                    ConnectionToken = response.connection.connectionToken,
                    ServerInstanceId = response.connection.serverInstanceId,
                    ExpiresAtUtc = BackendAuthenticationService.ParseTimestamp(
                        response.connection.expiresAt,
                        TimeSpan.FromMinutes(5))
                };
            }
            return descriptor;
        }
    }
}
