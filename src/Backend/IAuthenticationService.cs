/*
 * Declares the sign-in contract: authenticate, log in by username or email, register an account,
 * and sign out, with each async call reporting an OperationResult and the current PlayerIdentity
 * exposed.
 */
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Networking;

namespace HotelTogether.Backend
{
    public interface IAuthenticationService
    {
        bool IsAuthenticated { get; }
        PlayerIdentity Identity { get; }

        Task<OperationResult> AuthenticateAsync(CancellationToken cancellation = default);

        Task<OperationResult> LoginAsync(string usernameOrEmail, string password,
            CancellationToken cancellation = default);

        Task<OperationResult> RegisterAsync(string username, string email, string password, string displayName,
            CancellationToken cancellation = default);

        void SignOut();
    }
}
