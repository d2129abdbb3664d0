using System;
using System.Collections.Generic;
using System.Text;
using HotelTogether.Backend;
using HotelTogether.Core;
using HotelTogether.Server;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Networking
{
    /// <summary>
    /// Owns the Netcode session of this process. As a client it connects with a
    /// <see cref="ConnectionPayload"/> and drops to Offline with the reason when refused or
    /// disconnected. As a server or host it runs connection approval through an
    /// <see cref="IConnectionApprovalHandler"/> and remembers each approved client's name and
    /// player id until PlayerRegistry asks for them.
    /// </summary>
    public class SessionManager : MonoBehaviour
    {
        public static SessionManager Instance { get; private set; }

        public SessionState State { get; private set; }

        /// <summary>
        /// The reason the last session ended or was refused; null after a normal leave.
        /// </summary>
        public string LastMessage { get; private set; }

        private readonly Dictionary<ulong, string> _approvedNames = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, string> _approvedPlayerIds = new Dictionary<ulong, string>();
        private IConnectionApprovalHandler _approvalHandler;
        private NetworkManager _hookedNetwork;

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (_hookedNetwork != null)
            {
                _hookedNetwork.OnClientConnectedCallback -= HandleClientConnected;
                _hookedNetwork.OnClientDisconnectCallback -= HandleClientDisconnected;
            }
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void Update()
        {
            // The closed beta also ends a session that is already running when the expiry passes.
            if (State != SessionState.Offline && BetaAccess.IsExpired)
            {
                Leave(BetaAccess.ExpiredPlayerMessage, NetworkErrorCode.BetaExpired);
            }
        }

        /// <summary>
        /// The NetworkManager, with this manager's connect and disconnect handlers attached once.
        /// They are attached before the network starts, so on a server the approval handler hears
        /// of a connect before PlayerRegistry adds the player.
        /// </summary>
        private NetworkManager Network
        {
            get
            {
                NetworkManager network = NetworkManager.Singleton;
                if (network != null && network != _hookedNetwork)
                {
                    network.OnClientConnectedCallback += HandleClientConnected;
                    network.OnClientDisconnectCallback += HandleClientDisconnected;
                    _hookedNetwork = network;
                }
                return network;
            }
        }

        /// <summary>
        /// Makes this manager answer connection approval with <paramref name="handler"/>. The
        /// dedicated server calls this before NetworkManager.StartServer; StartHost calls it itself.
        /// </summary>
        public void SetApprovalHandler(IConnectionApprovalHandler handler)
        {
            _approvalHandler = handler;
            NetworkManager network = Network;
            network.NetworkConfig.ConnectionApproval = true;
            network.ConnectionApprovalCallback = ApproveConnection;
        }

        /// <summary>
        /// Connects to a session's server. Returns false with a player-facing error when the
        /// client could not be started; a later refusal or disconnect ends in Offline with
        /// LastMessage set.
        /// </summary>
        public bool StartClient(ConnectionInfo connection, string sessionId, string playerId, out string error)
        {
            if (!BetaAccess.EnsurePlayable(out error))
            {
                return false;
            }

            NetworkManager network = Network;
            ISessionDriver driver = SessionDrivers.Active;
            if (!driver.ConfigureClient(network, connection.Host, (ushort)connection.Port, out error))
            {
                return false;
            }

            var payload = new ConnectionPayload
            {
                token = connection.ConnectionToken,
                sessionId = sessionId,
                playerId = playerId,
                displayName = driver.ResolveLocalPlayerName()
            };
            network.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));

            // Connecting is set first: a refusal can arrive while StartClient runs.
            LastMessage = null;
            State = SessionState.Connecting;
            if (!network.StartClient())
            {
                State = SessionState.Offline;
                error = "Could not start the network client.";
                return false;
            }

            Debug.Log("[Session] Connecting to " + connection);
            return true;
        }

        /// <summary>
        /// Hosts a session in this process: the server plus the local player as client 0.
        /// </summary>
        public bool StartHost(ushort port, IConnectionApprovalHandler handler, out string error)
        {
            if (!BetaAccess.EnsurePlayable(out error))
            {
                return false;
            }

            NetworkManager network = Network;
            ISessionDriver driver = SessionDrivers.Active;
            if (!driver.ConfigureHost(network, port, out error))
            {
                return false;
            }

            SetApprovalHandler(handler);
            // The host's own client goes through approval with this payload; it has no token.
            var payload = new ConnectionPayload { displayName = driver.ResolveLocalPlayerName() };
            network.NetworkConfig.ConnectionData = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));

            LastMessage = null;
            if (!network.StartHost())
            {
                _approvalHandler = null;
                error = "Could not host a game on port " + port + ".";
                return false;
            }

            State = SessionState.Connected;
            driver.OnSessionStarted(true);
            Debug.Log("[Session] Hosting on port " + port + ".");
            return true;
        }

        /// <summary>
        /// Ends the session and shuts the network down. A null message is a normal leave, which
        /// the UI does not announce; otherwise it becomes LastMessage.
        /// </summary>
        public void Leave(string message, NetworkErrorCode error)
        {
            bool wasOnline = State != SessionState.Offline;
            // Offline is set before Shutdown, so disconnect callbacks raised by the shutdown are
            // not taken for a second ending.
            State = SessionState.Offline;
            LastMessage = message;

            NetworkManager network = NetworkManager.Singleton;
            if (network != null && network.IsListening)
            {
                network.Shutdown();
            }

            _approvalHandler = null;
            _approvedNames.Clear();
            _approvedPlayerIds.Clear();
            if (wasOnline)
            {
                SessionDrivers.Active.OnSessionEnded();
            }

            if (error != NetworkErrorCode.None)
            {
                GameLog.Warn($"[Session] Session ended ({error}): {message}");
            }
            else if (wasOnline)
            {
                Debug.Log("[Session] Left the session.");
            }
        }

        /// <summary>
        /// The display name approved for a client, removed once read. Never null: an unknown
        /// client gets "Player n".
        /// </summary>
        public string ConsumeApprovedName(ulong clientId)
        {
            if (_approvedNames.TryGetValue(clientId, out string name))
            {
                _approvedNames.Remove(clientId);
                return name;
            }
            return $"Player {clientId + 1}";
        }

        /// <summary>Empty when the client sent no player id.</summary>
        public string GetApprovedPlayerId(ulong clientId)
        {
            return _approvedPlayerIds.TryGetValue(clientId, out string playerId) ? playerId : string.Empty;
        }

        private void ApproveConnection(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            ulong clientId = request.ClientNetworkId;
            ConnectionPayload payload = ReadPayload(request.Payload);
            AdmissionResult admission = _approvalHandler != null
                ? _approvalHandler.Evaluate(payload, clientId)
                : AdmissionResult.Deny(NetworkErrorCode.ServerNotReady, "no approval handler");

            response.Pending = false;
            response.Approved = admission.Approved;
            response.CreatePlayerObject = admission.Approved;
            if (!admission.Approved)
            {
                // The reason reaches the refused client as its DisconnectReason.
                string reason = OperationResult.Fail(admission.Error, admission.Detail).PlayerMessage;
                response.Reason = string.IsNullOrEmpty(admission.Detail) ? reason : $"{reason} ({admission.Detail})";
                ServerLog.Warn("approval", $"refused client {clientId}: {admission.Error} {admission.Detail}", payload?.playerId);
                return;
            }

            _approvedNames[clientId] = payload != null && !string.IsNullOrWhiteSpace(payload.displayName)
                ? payload.displayName.Trim()
                : $"Player {clientId + 1}";
            _approvedPlayerIds[clientId] = ApprovedPlayerId(payload);
            ServerLog.Event("approval", $"approved client {clientId} reconnect={admission.IsReconnect}", _approvedPlayerIds[clientId]);
        }

        /// <summary>
        /// The payload's player id, or the token's when the payload has none (the handler has
        /// already checked the token, so it is read here without verifying it again).
        /// </summary>
        private static string ApprovedPlayerId(ConnectionPayload payload)
        {
            if (payload == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrEmpty(payload.playerId))
            {
                return payload.playerId;
            }
            return ConnectionToken.TryReadUnverified(payload.token, out ConnectionTokenClaims claims) && claims.PlayerId != null
                ? claims.PlayerId
                : string.Empty;
        }

        /// <summary>Null for missing or unreadable data; the approval handler refuses a null payload.</summary>
        private static ConnectionPayload ReadPayload(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }
            try
            {
                return JsonUtility.FromJson<ConnectionPayload>(Encoding.UTF8.GetString(data));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void HandleClientConnected(ulong clientId)
        {
            NetworkManager network = _hookedNetwork;
            if (network.IsServer && _approvalHandler != null)
            {
                _approvalHandler.OnClientConnected(clientId, GetApprovedPlayerId(clientId));
            }

            if (!network.IsServer && State == SessionState.Connecting && clientId == network.LocalClientId)
            {
                State = SessionState.Connected;
                SessionDrivers.Active.OnSessionStarted(false);
                Debug.Log("[Session] Connected as client " + clientId + ".");
            }
        }

        private void HandleClientDisconnected(ulong clientId)
        {
            NetworkManager network = _hookedNetwork;
            if (network.IsServer)
            {
                _approvalHandler?.OnClientDisconnected(clientId);
                _approvedNames.Remove(clientId);
                _approvedPlayerIds.Remove(clientId);
                return;
            }

            // A client hears of its own disconnect, or of a refusal before it was ever connected.
            if (State == SessionState.Offline || (clientId != network.LocalClientId && network.IsConnectedClient))
            {
                return;
            }

            bool refused = State == SessionState.Connecting;
            string reason = network.DisconnectReason;
            if (string.IsNullOrEmpty(reason))
            {
                reason = refused ? "Could not connect to the hotel." : "The connection to the hotel was lost.";
            }
            Leave(reason, refused ? NetworkErrorCode.ConnectionRefused : NetworkErrorCode.SessionEnded);
        }
    }
}
