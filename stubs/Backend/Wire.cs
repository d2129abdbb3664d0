// Stand-in of the game's backend web service: the JSON bodies it reads and writes. Public fields with the exact
// names of the game's wire DTOs (src/Backend/BackendClient.cs), as Unity's JsonUtility writes and reads them;
// a request class holds only the fields read here.
namespace Backend
{
    public class EmptyResponse
    {
    }

    public class ApiErrorResponse
    {
        public string code, message, requestId;
    }

    public class RegisterRequest
    {
        public string username, email, password, displayName;
    }

    public class LoginRequest
    {
        public string usernameOrEmail, password;
    }

    public class AuthRequest
    {
        public string provider, proof, displayName;
    }

    public class AuthResponse
    {
        public string playerId, displayName, accessToken, expiresAt, username;
    }

    public class CreateSessionRequest
    {
        public string region, idempotencyKey;
        public int maxPlayers, protocolVersion;
    }

    public class JoinSessionRequest
    {
        public string sessionId, joinCode;
        public int protocolVersion;
    }

    public class SessionResponse
    {
        public string sessionId, joinCode, state, region;
        public int maxPlayers, playerCount;
        public string ownerPlayerId;
        public int protocolVersion;
        public ConnectionInfoDto connection;
        public string errorCode;
    }

    public class ConnectionInfoDto
    {
        public string host;
        public int port;
        public string connectionToken, expiresAt, serverInstanceId;
    }

    public class GameServerRegistrationRequest
    {
        public string serverInstanceId, sessionId, region, host;
        public int protocolVersion, port, maxPlayers;
    }

    public class GameServerRegistrationResponse
    {
        public string allocationId, sessionId;
        public int leaseSeconds;
    }

    public class HeartbeatRequest
    {
        public string serverInstanceId, state;
        public int playerCount;
    }

    public class SessionLifecycleRequest
    {
        public string serverInstanceId, sessionId, reason;
    }

    public class SessionResultRequest
    {
        public string serverInstanceId, sessionId, resultId;
        public int shiftNumber, money;
        public float reputation;
        public int upgradeMask, guestsServed, guestsLost, revenue, tips, penalties;
        public string[] playerIds;
        public string completedAt;
    }

    public class SessionProgressionResponse
    {
        public int shiftNumber, money;
        public float reputation;
        public int upgradeMask;
    }

    /// <summary>The signed part of a join token, field for field (and in order) the game's ConnectionTokenClaims.</summary>
    public class ConnectionTokenClaims
    {
        public string SessionId, PlayerId;
        public long ExpiresAtUnix;
        public string Nonce;
        public bool IsSessionOwner;
    }
}
