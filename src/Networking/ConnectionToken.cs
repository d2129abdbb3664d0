using System;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace HotelTogether.Networking
{
    /// <summary>
    /// Join tokens: "&lt;claims&gt;.&lt;signature&gt;", both parts URL-safe base64 without padding.
    /// The claims part is the JsonUtility JSON of <see cref="ConnectionTokenClaims"/> in UTF-8;
    /// the signature is HMAC-SHA256 over the claims part's text, keyed with the UTF-8 bytes of
    /// the signing key the backend and the dedicated server share.
    /// </summary>
    public static class ConnectionToken
    {
        public static string Issue(string signingKey, ConnectionTokenClaims claims)
        {
            string body = Encode(Encoding.UTF8.GetBytes(JsonUtility.ToJson(claims)));
            return body + "." + Encode(Sign(signingKey, body));
        }

        /// <summary>
        /// Reads the claims without checking the signature or the expiry.
        /// </summary>
        public static bool TryReadUnverified(string token, out ConnectionTokenClaims claims)
        {
            return TryParse(token, out _, out _, out claims);
        }

        /// <summary>
        /// An empty expectedSessionId accepts any session. A bad signature, a malformed token or
        /// another session gives InvalidToken; an expired token gives TokenExpired.
        /// </summary>
        public static bool TryValidate(string signingKey, string token, string expectedSessionId,
            out ConnectionTokenClaims claims, out NetworkErrorCode error)
        {
            // The signatures are compared in fixed time, so the comparison leaks no prefix length.
            if (!TryParse(token, out string body, out byte[] signature, out claims) ||
                !CryptographicOperations.FixedTimeEquals(signature, Sign(signingKey, body)))
            {
                return Reject(NetworkErrorCode.InvalidToken, out claims, out error);
            }

            if (!string.IsNullOrEmpty(expectedSessionId) &&
                !string.Equals(claims.SessionId, expectedSessionId, StringComparison.Ordinal))
            {
                return Reject(NetworkErrorCode.InvalidToken, out claims, out error);
            }

            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= claims.ExpiresAtUnix)
            {
                return Reject(NetworkErrorCode.TokenExpired, out claims, out error);
            }

            error = NetworkErrorCode.None;
            return true;
        }

        private static bool Reject(NetworkErrorCode code, out ConnectionTokenClaims claims, out NetworkErrorCode error)
        {
            claims = null;
            error = code;
            return false;
        }

        private static bool TryParse(string token, out string body, out byte[] signature, out ConnectionTokenClaims claims)
        {
            body = null;
            signature = null;
            claims = null;
            string[] parts = token?.Split('.');
            if (parts == null || parts.Length != 2)
            {
                return false;
            }

            try
            {
                signature = Decode(parts[1]);
                claims = JsonUtility.FromJson<ConnectionTokenClaims>(Encoding.UTF8.GetString(Decode(parts[0])));
            }
            catch (Exception)
            {
                // Bad base64 throws FormatException and bad JSON ArgumentException; both are a
                // malformed token.
                claims = null;
                return false;
            }

            body = parts[0];
            return claims != null;
        }

        private static byte[] Sign(string signingKey, string body)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(signingKey)))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(body));
            }
        }

        private static string Encode(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static byte[] Decode(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
