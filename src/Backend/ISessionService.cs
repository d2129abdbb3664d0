/*
 * Declares the contract for creating, joining, looking up, reconnecting to and leaving multiplayer
 * sessions through a named provider, each async call returning a SessionResult or OperationResult
 * and taking an optional cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Networking;

namespace HotelTogether.Backend
{
    public interface ISessionService
    {
        string ProviderName { get; }

        bool RequiresAuthentication { get; }

        /// <summary>
        /// Create and join report text progress updates through the supplied IProgress.
        /// </summary>
        Task<SessionResult> CreateSessionAsync(string region, int maxPlayers,
            IProgress<string> progress, CancellationToken cancellation = default);

        /// <summary>Join by session id or public join code.</summary>
        Task<SessionResult> JoinSessionAsync(string sessionIdOrJoinCode,
            IProgress<string> progress, CancellationToken cancellation = default);

        Task<SessionResult> GetSessionAsync(string sessionId, CancellationToken cancellation = default);

        Task<SessionResult> ReconnectAsync(string sessionId, CancellationToken cancellation = default);

        Task<OperationResult> LeaveSessionAsync(string sessionId, CancellationToken cancellation = default);
    }
}
