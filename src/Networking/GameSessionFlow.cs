using System;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Backend;
using HotelTogether.Core;
using HotelTogether.Server;
using UnityEngine;

namespace HotelTogether.Networking
{
    /// <summary>
    /// The client's way into a session, driven by the main and pause menus: sign in when needed,
    /// create or join a session through the session service, then connect through
    /// <see cref="SessionManager"/>. The session service's progress text becomes StatusText.
    /// </summary>
    public class GameSessionFlow : MonoBehaviour, IProgress<string>
    {
        private const int MaxPlayers = 4;
        /// <summary>The same id the local development session service hands out.</summary>
        private const string DevelopmentSessionId = "HT-LOCAL";

        public static GameSessionFlow Instance { get; private set; }

        public ClientFlowState State { get; private set; }

        /// <summary>Progress while busy, the reason after a failure; null otherwise.</summary>
        public string StatusText { get; private set; }

        /// <summary>The join code of the session this client is in, for friends to join with; null when it has none.</summary>
        public string JoinCode { get; private set; }

        public bool IsBusy =>
            State == ClientFlowState.Authenticating || State == ClientFlowState.CreatingSession ||
            State == ClientFlowState.JoiningSession || State == ClientFlowState.WaitingForServer ||
            State == ClientFlowState.Connecting;

        private CancellationTokenSource _cancellation;
        /// <summary>The backend session this client is in, left again when the session ends.</summary>
        private string _sessionId;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            SessionManager session = SessionManager.Instance;
            if (session == null)
            {
                return;
            }

            if (State == ClientFlowState.Connecting)
            {
                if (session.State == SessionState.Connected)
                {
                    SetState(ClientFlowState.Connected, null);
                }
                else if (session.State == SessionState.Offline)
                {
                    // Refused or dropped before the connection completed.
                    LeaveBackendSession();
                    SetState(ClientFlowState.Failed, session.LastMessage);
                }
            }
            else if (State == ClientFlowState.Connected && session.State == SessionState.Offline)
            {
                // SessionManager ended the session (disconnect or beta expiry); its LastMessage
                // says why, so StatusText stays empty.
                LeaveBackendSession();
                SetState(ClientFlowState.Idle, null);
            }
        }

        public void CreateHotel(string region)
        {
            _ = Run(ClientFlowState.CreatingSession,
                (sessions, token) => sessions.CreateSessionAsync(region, MaxPlayers, this, token));
        }

        public void JoinHotel(string joinCode)
        {
            _ = Run(ClientFlowState.JoiningSession,
                (sessions, token) => sessions.JoinSessionAsync(joinCode, this, token));
        }

        /// <summary>
        /// Hosts a game in this process with no backend, on the local server port; development
        /// builds only.
        /// </summary>
        public void StartDevelopmentHost()
        {
            if (IsBusy || !ServiceFactory.DevelopmentModeAllowed || !EnsurePlayable())
            {
                return;
            }

            var handler = new DevelopmentApprovalHandler(DevelopmentSessionId, MaxPlayers);
            if (!SessionManager.Instance.StartHost((ushort)ServiceFactory.Environment.LocalServerPort, handler, out string error))
            {
                Fail(NetworkErrorCode.ServerUnavailable, error);
                return;
            }

            _sessionId = null;
            SetState(ClientFlowState.Connected, null);
        }

        public void Cancel()
        {
            if (!IsBusy)
            {
                return;
            }

            _cancellation?.Cancel();
            if (State == ClientFlowState.Connecting)
            {
                SessionManager.Instance?.Leave(null, NetworkErrorCode.None);
                LeaveBackendSession();
            }
            SetState(ClientFlowState.Cancelled, "Cancelled.");
        }

        /// <summary>Leaves the network session and the backend session.</summary>
        public void LeaveSession()
        {
            _cancellation?.Cancel();
            SetState(ClientFlowState.Idle, null);
            SessionManager.Instance?.Leave(null, NetworkErrorCode.None);
            LeaveBackendSession();
        }

        private async Task Run(ClientFlowState step, Func<ISessionService, CancellationToken, Task<SessionResult>> request)
        {
            if (IsBusy || !EnsurePlayable())
            {
                return;
            }

            _cancellation = new CancellationTokenSource();
            CancellationToken token = _cancellation.Token;
            try
            {
                IAuthenticationService auth = ServiceFactory.Authentication;
                ISessionService sessions = ServiceFactory.Sessions;
                // The local development provider mints its join token from the identity, so an
                // identity is needed even when the service asks for no backend sign-in.
                if (!auth.IsAuthenticated)
                {
                    SetState(ClientFlowState.Authenticating, "Signing in...");
                    OperationResult signIn = await auth.AuthenticateAsync(token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    if (!signIn.Success)
                    {
                        Fail(signIn.Error, signIn.Detail);
                        return;
                    }
                }

                SetState(step, null);
                SessionResult result = await request(sessions, token);
                if (token.IsCancellationRequested)
                {
                    // Cancel or LeaveSession has already set the state; a session created
                    // meanwhile is given back.
                    if (result.Success)
                    {
                        _ = LeaveBackendAsync(result.Session.SessionId);
                    }
                    return;
                }
                if (!result.Success)
                {
                    Fail(result.Error, result.Detail);
                    return;
                }

                _sessionId = result.Session.SessionId;
                JoinCode = result.Session.JoinCode;
                string playerId = auth.Identity?.PlayerId;
                // The development identity was needed only to mint the join token, so the next
                // create or join signs in the same way again.
                if (!sessions.RequiresAuthentication)
                {
                    auth.SignOut();
                }
                SetState(ClientFlowState.Connecting, "Connecting to the hotel...");
                if (!SessionManager.Instance.StartClient(result.Session.Connection, _sessionId, playerId, out string error))
                {
                    LeaveBackendSession();
                    Fail(NetworkErrorCode.ConnectionRefused, error);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancel or LeaveSession has already set the state.
            }
            catch (Exception exception)
            {
                GameLog.Error("[Session] Session flow failed: " + exception);
                Fail(NetworkErrorCode.Unknown, exception.Message);
            }
        }

        private bool EnsurePlayable()
        {
            if (BetaAccess.EnsurePlayable(out string message))
            {
                return true;
            }
            Fail(NetworkErrorCode.BetaExpired, message);
            return false;
        }

        /// <summary>
        /// Ends as Failed. A non-empty detail wins over the error's player message, as on the
        /// main menu.
        /// </summary>
        private void Fail(NetworkErrorCode error, string detail)
        {
            OperationResult result = OperationResult.Fail(error, detail);
            SetState(ClientFlowState.Failed, string.IsNullOrEmpty(result.Detail) ? result.PlayerMessage : result.Detail);
            GameLog.Warn($"[Session] Flow failed ({error}): {detail}");
        }

        private void SetState(ClientFlowState state, string status)
        {
            State = state;
            StatusText = status;
        }

        void IProgress<string>.Report(string value)
        {
            // A report that arrives after the flow ended must not overwrite its outcome.
            if (IsBusy)
            {
                StatusText = value;
            }
        }

        private void LeaveBackendSession()
        {
            string sessionId = _sessionId;
            _sessionId = null;
            JoinCode = null;
            if (!string.IsNullOrEmpty(sessionId))
            {
                _ = LeaveBackendAsync(sessionId);
            }
        }

        private static async Task LeaveBackendAsync(string sessionId)
        {
            OperationResult result = await ServiceFactory.Sessions.LeaveSessionAsync(sessionId);
            if (!result.Success)
            {
                GameLog.Warn($"[Session] Leaving session {sessionId} failed: {result.Error} {result.Detail}");
            }
        }
    }
}
