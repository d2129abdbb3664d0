using System;
using System.Threading.Tasks;
using HotelTogether.Backend;
using HotelTogether.Core;
using HotelTogether.Guests;
using HotelTogether.Hotel;
using HotelTogether.Networking;
using HotelTogether.Progression;
using HotelTogether.Requests;
using HotelTogether.Shift;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Server
{
    /// <summary>
    /// Composition root of the dedicated server, placed in the boot scene. On clients and hosts it
    /// switches itself off and <see cref="Instance"/> stays null.
    ///
    /// Start-up walks the lifecycle in ServerState order: Initializing (config, log, health
    /// endpoint, admission, Netcode server), Registering, Ready. A session then runs Allocated,
    /// LoadingSession (the backend's progression) and Running, once its id is known from the
    /// command line, the registration or the first admitted token. Any ShutdownReason ends it
    /// through Draining and EndingSession, telling the backend, then quits.
    /// </summary>
    public class ServerBootstrap : MonoBehaviour, IConnectionApprovalHandler
    {
        public static ServerBootstrap Instance { get; private set; }

        [SerializeField] private int targetFrameRate = 30;
        [SerializeField] private float emptyTimeoutSeconds = 300f;

        public ServerConfig Config { get; private set; }
        public PlayerSlots Slots { get; private set; }
        public ServerBackendGateway Backend { get; private set; }

        private ServerLifecycle _lifecycle;
        private ServerMetrics _metrics;
        private ServerHealthEndpoint _health;
        private DedicatedServerApprovalHandler _approval;
        private bool _registered;
        private bool _sessionStarted;
        private bool _stopping;
        private double _nextHeartbeat;
        private double _emptySince = -1;
        private double _firstPlayerAt = -1;

        private void Awake()
        {
            if (!GameRuntime.IsDedicatedServer || Instance != null)
            {
                enabled = false;
                return;
            }

            Instance = this;
            _lifecycle = new ServerLifecycle();
            _metrics = new ServerMetrics();
            Application.wantsToQuit += OnWantsToQuit;
        }

        private void Start()
        {
            if (Instance == this) _ = StartUpAsync();
        }

        private void OnDestroy()
        {
            if (Instance != this) return;
            Application.wantsToQuit -= OnWantsToQuit;
            _health?.Dispose();
            Backend?.Dispose();
            Instance = null;
        }

        private async Task StartUpAsync()
        {
            try
            {
                Config = ServerConfig.Load(GameRuntime.CommandLineArguments);
                ServerLog.Configure(Config);
                GameRuntime.ApplyDedicatedServerProcessSettings(targetFrameRate);
                _lifecycle.Set(ServerState.Initializing, $"build {Config.BuildId}");
                ServerLog.Event("config",
                    $"port={Config.Port} management={Config.BindAddress}:{Config.HealthPort} " +
                    $"backend={(Config.HasBackend ? Config.BackendUrl : "none")} region={Config.Region} " +
                    $"maxPlayers={Config.MaxPlayers} joinInProgress={Config.AllowJoinInProgress} " +
                    $"reconnectWindow={Config.ReconnectWindowSeconds:0}s insecureTokens={Config.AllowInsecureTokens}");

                var problem = Config.Validate();
                if (problem != null)
                {
                    await ShutdownAsync(ShutdownReason.ConfigurationInvalid, problem).ConfigureAwait(true);
                    return;
                }

                // The closed beta ends the server's time as it ends the client's.
                if (!BetaAccess.EnsurePlayable(out var expired))
                {
                    await ShutdownAsync(ShutdownReason.MaxDurationReached, expired).ConfigureAwait(true);
                    return;
                }

                _metrics.ServerInstanceId = Config.ServerInstanceId;
                _metrics.Region = Config.Region;
                _metrics.BuildId = Config.BuildId;
                _metrics.MaxPlayers = Config.MaxPlayers;
                _health = new ServerHealthEndpoint(_lifecycle, _metrics, Config.HealthPort, Config.BindAddress);
                _health.Start();

                Slots = new PlayerSlots(Config.MaxPlayers, Config.ReconnectWindowSeconds);
                _approval = new DedicatedServerApprovalHandler(Config, _lifecycle, Slots,
                    () => ShiftManager.Instance != null && ShiftManager.Instance.IsShiftRunning);
                Backend = new ServerBackendGateway(Config, _metrics);
                // Admission goes through this class, which counts it for the metrics and takes
                // the session from the first token, then hands it to the handler.
                SessionManager.Instance.SetApprovalHandler(this);

                var network = NetworkManager.Singleton;
                if (!SessionDrivers.Active.ConfigureHost(network, (ushort)Config.Port, out var error))
                {
                    await ShutdownAsync(ShutdownReason.FatalError, error).ConfigureAwait(true);
                    return;
                }
                if (!network.StartServer())
                {
                    await ShutdownAsync(ShutdownReason.FatalError, $"the game server could not listen on port {Config.Port}").ConfigureAwait(true);
                    return;
                }
                ServerLog.Event("network", $"game server listening on port {Config.Port}");

                _lifecycle.Set(ServerState.Registering);
                if (!await Backend.RegisterAsync(Config.BindAddress, Config.Port).ConfigureAwait(true))
                {
                    await ShutdownAsync(ShutdownReason.FatalError, "backend registration failed").ConfigureAwait(true);
                    return;
                }
                _registered = true;
                _lifecycle.Set(ServerState.Ready, Backend.Enabled ? "registered" : "unmanaged");

                if (!string.IsNullOrEmpty(Config.SessionId))
                {
                    await BeginSessionAsync().ConfigureAwait(true);
                }
            }
            catch (Exception exception)
            {
                await ShutdownAsync(ShutdownReason.FatalError, exception.Message).ConfigureAwait(true);
            }
        }

        private async Task BeginSessionAsync()
        {
            _lifecycle.Set(ServerState.Allocated, $"session {(string.IsNullOrEmpty(Config.SessionId) ? "-" : Config.SessionId)}");
            _lifecycle.Set(ServerState.LoadingSession);
            ApplyProgression(await Backend.GetProgressionAsync().ConfigureAwait(true));
            if (_stopping) return;

            _lifecycle.Set(ServerState.Running);
            _sessionStarted = true;
            await Backend.SessionStartedAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Puts the session's saved progress from the backend in place of the local save the shift
        /// loaded on spawn, as a save is applied. A session with no results yet keeps it.
        /// </summary>
        private static void ApplyProgression(SessionProgressionResponse progression)
        {
            var shift = ShiftManager.Instance;
            if (progression == null || progression.shiftNumber < 1 || shift == null || !shift.IsSpawned) return;

            var save = new SaveData
            {
                ShiftNumber = progression.shiftNumber,
                Money = progression.money,
                Reputation = progression.reputation,
                UpgradeMask = progression.upgradeMask,
            };
            shift.ShiftNumber.Value = save.ShiftNumber;
            HotelEconomy.Instance?.ServerApplySave(save);
            UpgradeManager.Instance?.ServerApplySave(save);
            RoomRegistry.Instance?.ServerRefreshUnlockedRooms();
            ServerLog.Event("progression", $"shift={save.ShiftNumber} money={save.Money} reputation={save.Reputation:0.#} upgrades={save.UpgradeMask}");
        }

        /// <summary>
        /// Fire and forget. A result the backend does not take is queued by the gateway and sent
        /// again with the heartbeats.
        /// </summary>
        public void SubmitShiftResult(SessionResultRequest request)
        {
            request.serverInstanceId = Config.ServerInstanceId;
            request.sessionId = Config.SessionId;
            _ = Backend.SubmitResultAsync(request);
        }

        private void Update()
        {
            if (Config == null) return;
            var now = Time.realtimeSinceStartupAsDouble;
            FeedMetrics(now);
            if (_stopping || Slots == null) return;

            if (BetaAccess.IsExpired)
            {
                _ = ShutdownAsync(ShutdownReason.MaxDurationReached, BetaAccess.ExpiredPlayerMessage);
                return;
            }

            var released = Slots.ExpireReservations(now);
            if (released > 0)
            {
                ServerLog.Event("slots", $"released {released} expired seat(s), occupied={Slots.OccupiedCount}/{Slots.Capacity}");
            }

            // Three heartbeats per lease, so one lost beat does not let the lease run out.
            if (_registered && now >= _nextHeartbeat)
            {
                _nextHeartbeat = now + Backend.LeaseSeconds / 3d;
                _ = HeartbeatAsync();
            }

            // Only a session with nobody seated times out; a server waiting in Ready for an
            // allocation waits indefinitely.
            var hasSession = _lifecycle.State >= ServerState.Allocated && _lifecycle.State <= ServerState.Running;
            if (!hasSession || !Slots.IsEmpty)
            {
                _emptySince = -1;
            }
            else if (_emptySince < 0)
            {
                _emptySince = now;
            }
            else if (now - _emptySince >= emptyTimeoutSeconds)
            {
                _ = ShutdownAsync(ShutdownReason.EmptyTimeout, $"no players for {emptyTimeoutSeconds:0}s");
            }
        }

        private async Task HeartbeatAsync()
        {
            await Backend.HeartbeatAsync(_lifecycle.State, Slots.ConnectedCount).ConfigureAwait(true);
            await Backend.FlushPendingResultsAsync().ConfigureAwait(true);
        }

        private void FeedMetrics(double now)
        {
            _metrics.RecordFrame(Time.deltaTime);
            _metrics.State = _lifecycle.State.ToString();
            _metrics.ShutdownReason = _lifecycle.Reason == ShutdownReason.Unknown ? "-" : _lifecycle.Reason.ToString();
            _metrics.SessionId = string.IsNullOrEmpty(Config.SessionId) ? "-" : Config.SessionId;
            _metrics.UptimeSeconds = _lifecycle.Uptime.TotalSeconds;
            _metrics.SessionDurationSeconds = _firstPlayerAt < 0 ? 0 : now - _firstPlayerAt;
            _metrics.PlayersConnected = Slots != null ? Slots.ConnectedCount : 0;
            _metrics.PlayersReserved = Slots != null ? Slots.ReservedCount : 0;
            _metrics.ActiveGuests = GuestSpawner.Instance != null ? GuestSpawner.Instance.ActiveGuestCount : 0;
            _metrics.ActiveRequests = RequestManager.Instance != null ? RequestManager.Instance.ActiveCount : 0;
            _metrics.ShiftNumber = ShiftManager.Instance != null ? ShiftManager.Instance.ShiftNumber.Value : 0;
        }

        AdmissionResult IConnectionApprovalHandler.Evaluate(ConnectionPayload payload, ulong clientId)
        {
            var result = _approval.Evaluate(payload, clientId);
            if (!result.Approved)
            {
                _metrics.PlayersRejected++;
                return result;
            }

            _metrics.PlayersAdmitted++;
            if (result.IsReconnect) _metrics.Reconnects++;

            // A server registered without a session takes it from the first admitted token, which
            // the handler has just checked; later tokens must then match it.
            if (string.IsNullOrEmpty(Config.SessionId))
            {
                var sessionId = ConnectionToken.TryReadUnverified(payload.token, out var claims) ? claims.SessionId : payload.sessionId;
                if (!string.IsNullOrEmpty(sessionId))
                {
                    Config.SessionId = sessionId;
                    ServerLog.SessionId = sessionId;
                }
            }

            if (_lifecycle.State == ServerState.Ready)
            {
                _ = BeginSessionAsync();
            }
            return result;
        }

        void IConnectionApprovalHandler.OnClientConnected(ulong clientId, string playerId)
        {
            _approval.OnClientConnected(clientId, playerId);
            if (_firstPlayerAt < 0) _firstPlayerAt = Time.realtimeSinceStartupAsDouble;
        }

        void IConnectionApprovalHandler.OnClientDisconnected(ulong clientId)
        {
            if (Slots.TryGetByClientId(clientId, out _)) _metrics.PlayerDisconnects++;
            _approval.OnClientDisconnected(clientId);
        }

        /// <summary>
        /// A quit from outside (operator, window close) is held back until the backend has been
        /// told; the shutdown's own Application.Quit then passes.
        /// </summary>
        private bool OnWantsToQuit()
        {
            if (_stopping) return true;
            _ = ShutdownAsync(ShutdownReason.OperatorSignal, "quit requested");
            return false;
        }

        private async Task ShutdownAsync(ShutdownReason reason, string because)
        {
            if (_stopping) return;
            _stopping = true;
            // A server that could not start or run exits non-zero, so an orchestrator can tell.
            bool failed = reason == ShutdownReason.ConfigurationInvalid || reason == ShutdownReason.FatalError;
            if (failed)
            {
                ServerLog.Error("shutdown", because);
            }

            if (_sessionStarted)
            {
                _lifecycle.Set(ServerState.Draining, because);
                _lifecycle.Set(ServerState.EndingSession);
                await Backend.FlushPendingResultsAsync().ConfigureAwait(true);
                await Backend.SessionEndedAsync(reason).ConfigureAwait(true);
            }

            if (reason == ShutdownReason.FatalError)
            {
                _lifecycle.Fail(because);
            }
            else
            {
                _lifecycle.BeginShutdown(reason, because);
            }

            if (Backend != null)
            {
                await Backend.ShutdownAsync(reason).ConfigureAwait(true);
            }

            var network = NetworkManager.Singleton;
            if (network != null && network.IsListening)
            {
                network.Shutdown();
            }
            _health?.Dispose();
            ServerLog.Event("shutdown", $"exiting ({reason})");
            Application.Quit(failed ? 1 : 0);
        }
    }
}
