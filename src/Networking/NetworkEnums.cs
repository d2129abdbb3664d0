/*
 * Holds the networking enums: the client's flow from idle through authentication, session creation
 * or join and connecting to connected, failed or cancelled; the error codes a failure can carry,
 * with None meaning no error; and a coarse session state.
 */
namespace HotelTogether.Networking
{
    public enum ClientFlowState : byte
    {
        Idle,
        Authenticating,
        CreatingSession,
        JoiningSession,
        WaitingForServer,
        Connecting,
        Connected,
        Failed,
        Cancelled
    }

    public enum NetworkErrorCode
    {
        None,
        AuthFailed,
        TokenExpired,
        InvalidToken,
        SessionNotFound,
        SessionFull,
        SessionEnded,
        SessionInProgress,
        NotInvited,
        AllocationFailed,
        AllocationTimeout,
        ServerNotReady,
        ServerUnavailable,
        RegionUnavailable,
        BackendUnavailable,
        ConnectionTimeout,
        ConnectionRefused,
        VersionMismatch,
        BetaExpired,
        Cancelled,
        Unknown
    }

    public enum SessionState : byte { Offline, Connecting, Connected }
}
