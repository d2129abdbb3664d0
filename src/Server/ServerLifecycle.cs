using System;

namespace HotelTogether.Server
{
    /// <summary>
    /// Owns the dedicated server's lifecycle state and announces transitions.
    ///
    /// This is deliberately plain C# with no MonoBehaviour or network dependency so the state
    /// machine can be tested and reasoned about in isolation.
    /// </summary>
    public class ServerLifecycle
    {
        public ServerState State { get; private set; }
        public ShutdownReason Reason { get; private set; }

        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public DateTime LastTransitionUtc { get; private set; } = DateTime.UtcNow;
        public TimeSpan Uptime => DateTime.UtcNow - StartedUtc;

        public event Action<ServerState, ServerState> StateChanged;

        /// <summary>True while the server should accept new connections.</summary>
        public bool AcceptsPlayers => State == ServerState.Ready || State == ServerState.Allocated
                                   || State == ServerState.LoadingSession || State == ServerState.Running;

        /// <summary>True once the process should be considered healthy for a liveness probe.</summary>
        public bool IsLive => State != ServerState.Failed;

        /// <summary>True while the server is usable as a game instance, as opposed to starting up.</summary>
        public bool IsReady => State == ServerState.Ready || State == ServerState.Allocated || State == ServerState.Running;

        public bool IsTerminal => State == ServerState.ShuttingDown || State == ServerState.Failed;

        /// <summary>
        /// Setting the current state is a no-op, with no log, no event and no timestamp change.
        /// State is committed before listeners run. A throwing listener is logged, but listeners
        /// after it in the invocation list are skipped.
        /// </summary>
        public void Set(ServerState next, string because = null)
        {
            if (State == next) return;

            var previous = State;
            State = next;
            LastTransitionUtc = DateTime.UtcNow;

            var suffix = string.IsNullOrEmpty(because) ? string.Empty : $" ({because})";
            ServerLog.Event("lifecycle", $"{previous} -> {next}{suffix}");

            try
            {
                StateChanged?.Invoke(previous, next);
            }
            catch (Exception exception)
            {
                HotelTogether.Core.GameLog.Error($"[Server] A lifecycle listener threw: {exception.Message}");
            }
        }

        /// <summary>
        /// Reason is overwritten even when the state is already Failed.
        /// </summary>
        public void Fail(string because)
        {
            Reason = ShutdownReason.FatalError;
            Set(ServerState.Failed, because);
        }

        public void BeginShutdown(ShutdownReason reason, string because = null)
        {
            // Assigned before Set so listeners see the new reason. It is overwritten even if
            // already shutting down, when Set does nothing.
            Reason = reason;
            Set(ServerState.ShuttingDown, because ?? reason.ToString());
        }
    }
}
