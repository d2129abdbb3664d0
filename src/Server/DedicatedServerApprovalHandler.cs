/*
 * Decides whether a connecting client may join and keeps the seat table in step with transport
 * connects and disconnects. Evaluate runs its checks in a fixed order: payload present, lifecycle
 * accepting players, token claims, player id match, session id match, then the join-in-progress
 * rule. Only then does it reserve a seat through PlayerSlots, so an earlier denial leaves the seat
 * table unchanged. OnClientConnected later binds the reserved seat to the transport client id, and
 * OnClientDisconnected puts it back into a reconnect window. The development handler skips all
 * token and lifecycle checks and applies only the seat rules.
 */
using HotelTogether.Networking;

namespace HotelTogether.Server
{
    /// <summary>
    /// Built only through Allow or Deny, so an approved result always has Error None and a null
    /// Detail, and a denied result never reports a reconnect.
    /// </summary>
    public readonly struct AdmissionResult
    {
        public readonly bool Approved;
        public readonly bool IsReconnect;
        public readonly NetworkErrorCode Error;
        public readonly string Detail;

        private AdmissionResult(bool approved, bool isReconnect, NetworkErrorCode error, string detail)
        {
            Approved    = approved;
            IsReconnect = isReconnect;
            Error       = error;
            Detail      = detail;
        }

        public static AdmissionResult Allow(bool isReconnect)
        {
            return new AdmissionResult(true, isReconnect, NetworkErrorCode.None, null);
        }

        public static AdmissionResult Deny(NetworkErrorCode error, string detail = null)
        {
            return new AdmissionResult(false, false, error, detail);
        }
    }

    /// <summary>
    /// Admission policy for the dedicated server: validation of the join token and the
    /// seat rules.
    ///
    /// Tokens are validated with <see cref="ServerConfig.TokenSigningKey"/>. Only when
    /// insecure tokens are allowed is a token read without verification; if it cannot be
    /// read at all, the ids from the connection payload are used instead.
    /// </summary>
    public class DedicatedServerApprovalHandler : IConnectionApprovalHandler
    {
        private readonly ServerConfig _config;
        private readonly ServerLifecycle _lifecycle;
        private readonly PlayerSlots _slots;
        /// <summary>
        /// A null delegate becomes one returning false, so the session then counts as not running
        /// and the join-in-progress rule never denies.
        /// </summary>
        private readonly System.Func<bool> _isSessionRunning;
        /// <summary>
        /// Clock in seconds for reservation windows; the default is Unity's realtime since startup,
        /// and every reserve and disconnect call here reads this same clock.
        /// </summary>
        private readonly System.Func<double> _now;

        public DedicatedServerApprovalHandler(ServerConfig config, ServerLifecycle lifecycle, PlayerSlots slots, System.Func<bool> isSessionRunning, System.Func<double> now = null)
        {
            _config = config;
            _lifecycle = lifecycle;
            _slots = slots;
            _isSessionRunning = isSessionRunning ?? (() => false);
            _now = now ?? (() => UnityEngine.Time.realtimeSinceStartupAsDouble);
        }

        public PlayerSlots Slots => _slots;

        /// <summary>
        /// Each check returns on its first failure. Seat reservation comes last because TryReserve
        /// is the only step that changes the slot table.
        /// </summary>
        public AdmissionResult Evaluate(ConnectionPayload payload, ulong clientId)
        {
            if (payload == null)
            {
                return AdmissionResult.Deny(NetworkErrorCode.InvalidToken, "no payload");
            }

            // When no lifecycle object was supplied, the server-state check is skipped entirely.
            if (_lifecycle != null && !_lifecycle.AcceptsPlayers)
            {
                return AdmissionResult.Deny(NetworkErrorCode.ServerNotReady, $"server state {_lifecycle.State}");
            }

            ConnectionTokenClaims claims;
            if (_config.AllowInsecureTokens)
            {
                // Claims built from the payload never claim ownership, but PlayerSlots still makes
                // the player owner if the table is empty when it reserves.
                if (!ConnectionToken.TryReadUnverified(payload.token, out claims))
                {
                    claims = new ConnectionTokenClaims
                    {
                        SessionId = payload.sessionId,
                        PlayerId = payload.playerId,
                        ExpiresAtUnix = System.DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds(),
                        IsSessionOwner = false,
                    };
                }
            }
            else if (!ConnectionToken.TryValidate(_config.TokenSigningKey, payload.token, _config.SessionId,
                         out claims, out var tokenError))
            {
                // The error code comes from TryValidate, so the denial reports the specific token
                // failure rather than a generic one.
                return AdmissionResult.Deny(tokenError, "token rejected");
            }

            // Both paths reach this check; the payload fallback yields an empty PlayerId when the
            // payload carries none.
            if (string.IsNullOrEmpty(claims.PlayerId))
            {
                return AdmissionResult.Deny(NetworkErrorCode.InvalidToken, "token has no player id");
            }

            // An empty payload player id is accepted and the token's id is used. Only a non-empty
            // id that differs, compared case-sensitively, is denied.
            if (!string.IsNullOrEmpty(payload.playerId) &&
                !string.Equals(payload.playerId, claims.PlayerId, System.StringComparison.Ordinal))
            {
                return AdmissionResult.Deny(NetworkErrorCode.InvalidToken, "player id does not match the token");
            }

            // With no configured session id, claims for any session pass this check.
            if (!string.IsNullOrEmpty(_config.SessionId) &&
                !string.Equals(claims.SessionId, _config.SessionId, System.StringComparison.Ordinal))
            {
                return AdmissionResult.Deny(NetworkErrorCode.InvalidToken, "token is for another session");
            }

            // Any existing seat counts, connected or held for reconnect. Example: join-in-progress
            // is off and the session is running, but the player holds a reserved seat, so it
            // passes here and TryReserve treats it as a reconnect.
            var seated = _slots.TryGetByPlayerId(claims.PlayerId, out _);
            if (!_config.AllowJoinInProgress && _isSessionRunning() && !seated)
            {
                return AdmissionResult.Deny(NetworkErrorCode.SessionInProgress, "join in progress disabled");
            }

            if (!_slots.TryReserve(claims.PlayerId, payload.displayName, claims.IsSessionOwner, _now(),
                    out var isReconnect, out var denial))
            {
                // The denial code distinguishes a missing id, a player already connected and a
                // full session, but the detail text is the same for all three.
                return AdmissionResult.Deny(denial, "no seat available");
            }

            return AdmissionResult.Allow(isReconnect);
        }

        public void OnClientConnected(ulong clientId, string playerId)
        {
            // Relies on a prior successful Evaluate having reserved this player id. MarkConnected
            // ignores unknown ids, but the event is logged either way.
            _slots.MarkConnected(playerId, clientId);
            ServerLog.Event("player-connected", $"clients={_slots.ConnectedCount}/{_slots.Capacity}", playerId);
        }

        public void OnClientDisconnected(ulong clientId)
        {
            // Returns null for a client id with no connected seat, for example one denied at
            // approval; nothing is logged then.
            var slot = _slots.MarkDisconnected(clientId, _now());
            if (slot != null)
            {
                ServerLog.Event("player-disconnected",
                    $"seat reserved for {_config.ReconnectWindowSeconds:0}s, connected={_slots.ConnectedCount}",
                    slot.PlayerId);
            }
        }
    }

    /// <summary>
    /// Development fallback: admits players by the payload's player id (or one derived
    /// from the client id) without any token checks, subject only to the seat rules.
    /// </summary>
    public class DevelopmentApprovalHandler : IConnectionApprovalHandler
    {
        private readonly string _sessionId;
        private readonly PlayerSlots _slots;

        public DevelopmentApprovalHandler(string sessionId, int maxPlayers)
        {
            _sessionId = sessionId;
            // Builds its own table with a fixed 60-second window; PlayerSlots raises a maxPlayers
            // below 1 to 1.
            _slots = new PlayerSlots(maxPlayers, reconnectWindowSeconds: 60f);
        }

        public PlayerSlots Slots => _slots;

        public AdmissionResult Evaluate(ConnectionPayload payload, ulong clientId)
        {
            // Without a payload id, the id is derived from the client id (client 7 becomes
            // "dev-7"), so a different client id yields a different seat.
            var playerId = payload != null && !string.IsNullOrEmpty(payload.playerId)
                ? payload.playerId
                : $"dev-{clientId}";

            if (!_slots.TryReserve(playerId, payload?.displayName, claimsOwnership: false,
                    UnityEngine.Time.realtimeSinceStartupAsDouble, out var isReconnect, out var denial))
            {
                return AdmissionResult.Deny(denial);
            }

            return AdmissionResult.Allow(isReconnect);
        }

        public void OnClientConnected(ulong clientId, string playerId)
        {
            // Uses the same derivation as Evaluate so the id matches the seat that was reserved.
            _slots.MarkConnected(string.IsNullOrEmpty(playerId) ? $"dev-{clientId}" : playerId, clientId);
        }

        public void OnClientDisconnected(ulong clientId)
        {
            _slots.MarkDisconnected(clientId, UnityEngine.Time.realtimeSinceStartupAsDouble);
        }
    }
}
