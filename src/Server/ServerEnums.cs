/*
 * Lists the lifecycle states of a dedicated server, from starting through ready, running and
 * draining to shutting down or failed, and the reasons a shutdown can be recorded with.
 */
namespace HotelTogether.Server
{
    public enum ServerState : byte
    {
        Starting,
        Initializing,
        Registering,
        Ready,
        Allocated,
        LoadingSession,
        Running,
        Draining,
        EndingSession,
        ShuttingDown,
        Failed
    }

    public enum ShutdownReason : byte
    {
        Unknown,
        SessionCompleted,
        EmptyTimeout,
        StartupTimeout,
        MaxDurationReached,
        BackendRequested,
        OperatorSignal,
        ConfigurationInvalid,
        FatalError
    }
}
