/*
 * Handles one dedicated server's exchanges with the backend. The backend client is created only
 * when the config has a backend. Without one, every call is a no-op: registration reports success
 * and progression returns null, so the process runs unmanaged. RegisterAsync stores the allocation
 * id and lease length and can fill in the config's session id. Later lifecycle, heartbeat and
 * progression requests, and the started and ended idempotency keys, read that session id from the
 * config. Result submissions that fail are kept in an in-memory list until
 * FlushPendingResultsAsync retries them. Each failed request increments the metrics'
 * backend-failure counter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Backend;

namespace HotelTogether.Server
{
    /// <summary>
    /// The dedicated process's side of the backend: register, heartbeat, session
    /// lifecycle, result submission and shutdown.
    ///
    /// Every call uses the async backend API. Results that cannot be submitted are held
    /// and retried.
    /// </summary>
    public class ServerBackendGateway
    {
        private readonly ServerConfig _config;
        private readonly ServerMetrics _metrics;
        private readonly BackendClient _client;
        /// <summary>
        /// Failed results in the order they failed; held only in memory, so they are gone if the
        /// process exits.
        /// </summary>
        private readonly List<SessionResultRequest> _pendingResults = new List<SessionResultRequest>();

        /// <summary>
        /// Stays 60 until a registration reports a positive lease.
        /// </summary>
        public int LeaseSeconds { get; private set; } = 60;
        public string AllocationId { get; private set; } = string.Empty;

        public ServerBackendGateway(ServerConfig config, ServerMetrics metrics)
        {
            _config = config;
            _metrics = metrics;

            if (config.HasBackend)
            {
                // Requests time out after eight seconds; the server auth token is set on the
                // client once, here.
                _client = new BackendClient(config.BackendUrl,
                    System.TimeSpan.FromSeconds(8));
                _client.SetServerToken(config.ServerAuthToken);
            }
        }

        public bool Enabled => _client != null;
        public int PendingResultCount => _pendingResults.Count;

        public async Task<bool> RegisterAsync(string host, int port, CancellationToken cancellation = default)
        {
            if (!Enabled)
            {
                ServerLog.Warn("backend", "no backend configured; running unmanaged (development mode)");
                // Returns true so startup proceeds with no backend.
                return true;
            }

            var request = new GameServerRegistrationRequest
            {
                serverInstanceId = _config.ServerInstanceId,
                sessionId = _config.SessionId,
                region = _config.Region,
                buildId = _config.BuildId,
                protocolVersion = 1,
                host = host,
                port = port,
                maxPlayers = _config.MaxPlayers,
            };

            // The key depends only on the instance id, so re-registering the same instance
            // presents the same key.
            var result = await _client.PostIdempotentAsync<GameServerRegistrationResponse>(
                "/game-servers/register", request, "register-" + _config.ServerInstanceId, 3, cancellation).ConfigureAwait(true);

            if (!result.Success)
            {
                _metrics.BackendRequestFailures++;
                ServerLog.Error("backend", $"registration failed: {result}");
                return false;
            }

            AllocationId = result.Value.allocationId ?? string.Empty;
            // A non-positive lease, for example 0, falls back to 60 seconds.
            LeaseSeconds = result.Value.leaseSeconds > 0 ? result.Value.leaseSeconds : 60;

            // A configured session id takes precedence. The backend's id is adopted only when the
            // config had none, and it is copied into ServerLog so later log lines carry it.
            if (string.IsNullOrEmpty(_config.SessionId) && !string.IsNullOrEmpty(result.Value.sessionId))
            {
                _config.SessionId = result.Value.sessionId;
                ServerLog.SessionId = result.Value.sessionId;
            }

            ServerLog.Event("backend", $"registered allocation={AllocationId} lease={LeaseSeconds}s");
            return true;
        }

        /// <summary>Sent in every state, including Empty.</summary>
        public async Task HeartbeatAsync(ServerState state, int playerCount, CancellationToken cancellation = default)
        {
            if (!Enabled)
            {
                return;
            }

            // The state is sent as its enum name, and the timestamp uses the UTC round-trip "o"
            // format.
            var request = new HeartbeatRequest
            {
                serverInstanceId = _config.ServerInstanceId,
                sessionId = _config.SessionId,
                state = state.ToString(),
                playerCount = playerCount,
                maxPlayers = _config.MaxPlayers,
                region = _config.Region,
                buildId = _config.BuildId,
                uptimeSeconds = (int)_metrics.UptimeSeconds,
                timestamp = System.DateTime.UtcNow.ToString("o"),
            };

            // A plain post with no idempotency key; a failure is counted and logged but not
            // retried here.
            var result = await _client.PostAsync<EmptyResponse>("/game-servers/heartbeat", request, cancellation).ConfigureAwait(true);
            if (!result.Success)
            {
                _metrics.BackendRequestFailures++;
                ServerLog.Warn("backend", $"heartbeat failed: {result}");
            }
        }

        public async Task SessionStartedAsync(CancellationToken cancellation = default)
        {
            if (!Enabled)
            {
                return;
            }

            var request = BuildLifecycle("started");
            // Keyed on the session id, so repeated start reports for one session share a key.
            var result = await _client.PostIdempotentAsync<EmptyResponse>(
                "/game-servers/session-started", request, "started-" + _config.SessionId, 2, cancellation).ConfigureAwait(true);
            if (!result.Success)
            {
                _metrics.BackendRequestFailures++;
                ServerLog.Warn("backend", $"session-started failed: {result}");
            }
        }

        public async Task SessionEndedAsync(ShutdownReason reason, CancellationToken cancellation = default)
        {
            if (!Enabled)
            {
                return;
            }

            var request = BuildLifecycle(reason.ToString());
            var result = await _client.PostIdempotentAsync<EmptyResponse>(
                "/game-servers/session-ended", request, "ended-" + _config.SessionId, 2, cancellation).ConfigureAwait(true);
            if (!result.Success)
            {
                _metrics.BackendRequestFailures++;
                ServerLog.Warn("backend", $"session-ended failed: {result}");
            }
        }

        /// <summary>
        /// Submits a completed-day result, holding it for retry if the submission fails.
        /// </summary>
        public async Task SubmitResultAsync(SessionResultRequest result, CancellationToken cancellation = default)
        {
            if (!Enabled)
            {
                return;
            }

            // The caller is not told about a failure; the result is queued for retry.
            if (!await TrySubmit(result, cancellation).ConfigureAwait(true))
            {
                _pendingResults.Add(result);
                ServerLog.Warn("backend", $"result {result.resultId} queued for retry ({_pendingResults.Count} pending)");
            }
        }

        /// <summary>Retries held results.</summary>
        public async Task FlushPendingResultsAsync(CancellationToken cancellation = default)
        {
            if (!Enabled || _pendingResults.Count == 0)
            {
                return;
            }

            // Walking backwards lets RemoveAt(i) run without shifting entries not yet visited.
            // Each entry is tried once per flush, in sequence. Example: with three pending and
            // only the middle one succeeding, that one is removed and the other two remain.
            for (var i = _pendingResults.Count - 1; i >= 0; i--)
            {
                if (await TrySubmit(_pendingResults[i], cancellation).ConfigureAwait(true))
                {
                    _pendingResults.RemoveAt(i);
                }
            }
        }

        private async Task<bool> TrySubmit(SessionResultRequest result, CancellationToken cancellation)
        {
            // The resultId is the idempotency key, so a retry presents the same key as the first
            // attempt.
            var response = await _client.PostIdempotentAsync<EmptyResponse>(
                "/game-servers/session-result", result, result.resultId, 2, cancellation).ConfigureAwait(true);

            if (response.Success)
            {
                // Only successes are counted here. Every failed attempt adds to
                // BackendRequestFailures, so a result that fails three times before succeeding
                // adds three failures and one submission.
                _metrics.ResultsSubmitted++;
                ServerLog.Event("result", $"submitted {result.resultId} shift={result.shiftNumber} money={result.money}");
                return true;
            }

            _metrics.BackendRequestFailures++;
            return false;
        }

        /// <summary>
        /// The progression for this session, or null if it cannot be read.
        /// </summary>
        public async Task<SessionProgressionResponse> GetProgressionAsync(CancellationToken cancellation = default)
        {
            // Null is also returned when the backend is disabled, when no session id is known and
            // when the request fails, so callers cannot tell these cases apart.
            if (!Enabled || string.IsNullOrEmpty(_config.SessionId))
            {
                return null;
            }

            var result = await _client.GetAsync<SessionProgressionResponse>(
                $"/game-servers/sessions/{_config.SessionId}/progression", cancellation).ConfigureAwait(true);
            if (result.Success)
            {
                return result.Value;
            }

            _metrics.BackendRequestFailures++;
            ServerLog.Warn("backend", $"could not load progression: {result}");
            return null;
        }

        public async Task ShutdownAsync(ShutdownReason reason, CancellationToken cancellation = default)
        {
            if (!Enabled)
            {
                return;
            }

            var request = BuildLifecycle(reason.ToString());
            // The response is ignored: a failed shutdown post is neither counted nor logged.
            await _client.PostAsync<EmptyResponse>("/game-servers/shutdown", request, cancellation).ConfigureAwait(true);
        }

        /// <summary>
        /// Shared by the started, ended and shutdown calls; reason is a free string, either
        /// "started" or a shutdown reason's enum name.
        /// </summary>
        private SessionLifecycleRequest BuildLifecycle(string reason)
        {
            return new SessionLifecycleRequest
            {
                serverInstanceId = _config.ServerInstanceId,
                sessionId = _config.SessionId,
                timestamp = System.DateTime.UtcNow.ToString("o"),
                reason = reason,
            };
        }

        public void Dispose()
        {
            // Does nothing when no backend client was created.
            _client?.Dispose();
        }
    }
}
