/*
 * Converts NetworkErrorCode values to and from the backend's snake_case wire strings and picks the
 * text shown to the player for each code. FromWireCode reuses ToWireCode on every enum value, so a
 * code read back matches the one written out without a second table. Null, empty or unmatched
 * strings become Unknown, and codes without their own message get a generic line.
 */
using System;
using System.Text;

namespace HotelTogether.Networking
{
    /// <summary>
    /// Maps NetworkErrorCode to the backend's wire codes (snake_case names, e.g. "session_full") and
    /// to the text shown to the player.
    /// </summary>
    public static class NetworkErrors
    {
        public static string ToWireCode(NetworkErrorCode code)
        {
            string name = code.ToString();
            // The extra 4 is only a starting capacity for the underscores; the builder grows if a
            // name needs more.
            var builder = new StringBuilder(name.Length + 4);
            for (int i = 0; i < name.Length; i++)
            {
                // An underscore goes before every capital except the first, so SessionFull becomes
                // "session_full" and AuthFailed becomes "auth_failed".
                if (i > 0 && char.IsUpper(name[i]))
                {
                    builder.Append('_');
                }
                builder.Append(char.ToLowerInvariant(name[i]));
            }
            return builder.ToString();
        }

        /// <summary>Unknown, null or empty codes give Unknown.</summary>
        public static NetworkErrorCode FromWireCode(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return NetworkErrorCode.Unknown;
            }
            foreach (NetworkErrorCode value in Enum.GetValues(typeof(NetworkErrorCode)))
            {
                // The match ignores case, so "SESSION_FULL" also gives SessionFull; a string
                // matching no value falls through to Unknown.
                if (string.Equals(ToWireCode(value), code, StringComparison.OrdinalIgnoreCase))
                {
                    return value;
                }
            }
            return NetworkErrorCode.Unknown;
        }

        public static string PlayerMessage(NetworkErrorCode code)
        {
            switch (code)
            {
                // None is not an error, so the player sees no text.
                case NetworkErrorCode.None: return string.Empty;
                case NetworkErrorCode.AuthFailed: return "Sign-in failed. Check your name and password.";
                case NetworkErrorCode.TokenExpired: return "Your invitation expired. Join again.";
                case NetworkErrorCode.InvalidToken: return "The server did not accept your invitation.";
                case NetworkErrorCode.SessionNotFound: return "No hotel with that code.";
                case NetworkErrorCode.SessionFull: return "That hotel is full.";
                case NetworkErrorCode.SessionEnded: return "That hotel has closed.";
                case NetworkErrorCode.SessionInProgress: return "That shift is already under way.";
                case NetworkErrorCode.NotInvited: return "You are not invited to that hotel.";
                case NetworkErrorCode.AllocationFailed: return "No server could be started. Try again.";
                case NetworkErrorCode.AllocationTimeout: return "Starting a server took too long. Try again.";
                case NetworkErrorCode.ServerNotReady: return "The server is not ready yet.";
                case NetworkErrorCode.ServerUnavailable: return "The server is unavailable.";
                case NetworkErrorCode.RegionUnavailable: return "That region is unavailable.";
                case NetworkErrorCode.BackendUnavailable: return "Can't reach the game service.";
                case NetworkErrorCode.ConnectionTimeout: return "The connection timed out.";
                case NetworkErrorCode.ConnectionRefused: return "The server refused the connection.";
                case NetworkErrorCode.VersionMismatch: return "Your game version does not match the server's. Update the game.";
                // This is the same text SessionManager stores when it ends a session because the
                // beta expired, so both paths show one message.
                case NetworkErrorCode.BetaExpired: return HotelTogether.Core.BetaAccess.ExpiredPlayerMessage;
                case NetworkErrorCode.Cancelled: return "Cancelled.";
                // Unknown and any code not listed above end here.
                default: return "Something went wrong.";
            }
        }
    }
}
