// Stand-in of the game's backend web service: player accounts (PBKDF2 password hashes with a salt per account),
// guest sign-in by device proof, and the random bearer tokens the session endpoints check.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Backend
{
    public class Accounts
    {
        private class Account
        {
            public string PlayerId;
            public string Username;
            public string DisplayName;
            public byte[] Salt;
            public byte[] Hash;
        }

        private class Grant
        {
            public string PlayerId;
            public DateTime ExpiresAt;
        }

        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(6);
        private static readonly Regex UsernamePattern = new Regex(@"^[A-Za-z0-9_.-]{3,24}$");
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s.]+$");
        // The proof ServiceFactory.ProvideGuestProof builds: "gdev-" and 15 hex digits, '|', a name of at most 24 characters.
        private static readonly Regex GuestProofPattern = new Regex(@"^(gdev-[0-9a-f]{15})\|([^|]{0,24})$");

        private readonly Dictionary<string, Account> byUsername = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> byEmail = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Grant> grants = new Dictionary<string, Grant>(StringComparer.Ordinal);

        public AuthResponse Register(RegisterRequest request)
        {
            string username = (request.username ?? string.Empty).Trim();
            string email = (request.email ?? string.Empty).Trim();
            string password = request.password ?? string.Empty;
            string displayName = (request.displayName ?? string.Empty).Trim();
            if (displayName.Length == 0) displayName = username;
            if (!UsernamePattern.IsMatch(username)) throw Invalid("The username must be 3 to 24 letters, digits, '_', '.' or '-'.");
            if (email.Length > 254 || !EmailPattern.IsMatch(email)) throw Invalid("Enter a valid email address.");
            if (password.Length < 8 || password.Length > 128) throw Invalid("The password must be 8 to 128 characters long.");
            if (displayName.Length > 24 || displayName.Any(char.IsControl)) throw Invalid("The display name must be at most 24 characters.");
            if (byUsername.ContainsKey(username)) throw new ApiException(409, "auth_failed", $"The username '{username}' is already taken.");
            if (byEmail.ContainsKey(email)) throw new ApiException(409, "auth_failed", "An account with that email address already exists.");

            byte[] salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account
            {
                PlayerId = "plr-" + Program.RandomHex(8),
                Username = username,
                DisplayName = displayName,
                Salt = salt,
                Hash = HashPassword(password, salt),
            };
            byUsername[username] = account;
            byEmail[email] = account;
            Program.Note = $"account {username} ({account.PlayerId}) created";
            return Issue(account.PlayerId, account.DisplayName, account.Username);
        }

        public AuthResponse Login(LoginRequest request)
        {
            string name = (request.usernameOrEmail ?? string.Empty).Trim();
            if (!(byUsername.TryGetValue(name, out Account account) || byEmail.TryGetValue(name, out account)) ||
                !CryptographicOperations.FixedTimeEquals(HashPassword(request.password ?? string.Empty, account.Salt), account.Hash))
            {
                throw new ApiException(401, "auth_failed", "Wrong username or password.");
            }

            Program.Note = $"{account.Username} signed in";
            return Issue(account.PlayerId, account.DisplayName, account.Username);
        }

        /// <summary>POST /v1/auth: only the "guest" provider with a device proof; no other provider is served here.</summary>
        public AuthResponse SignIn(AuthRequest request)
        {
            if (request.provider != "guest") throw new ApiException(401, "auth_failed", $"Sign-in with '{request.provider}' is not available. Use a username and password.");

            Match proof = GuestProofPattern.Match(request.proof ?? string.Empty);
            if (!proof.Success) throw new ApiException(401, "auth_failed", "The guest proof is not valid.");

            // One guest account per device id: the same device always gets the same player id.
            string playerId = "gst-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(proof.Groups[1].Value))).Substring(0, 16).ToLowerInvariant();
            string displayName = new[] { proof.Groups[2].Value.Trim(), (request.displayName ?? string.Empty).Trim(), "Guest" }.First(name => name.Length > 0);
            Program.Note = $"guest {playerId} signed in";
            return Issue(playerId, displayName.Length > 24 ? displayName.Substring(0, 24) : displayName, string.Empty);
        }

        /// <summary>The player id behind the request's "Authorization: Bearer" token.</summary>
        public string Player(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !grants.TryGetValue(header.Substring(7).Trim(), out Grant grant))
            {
                throw new ApiException(401, "auth_failed", "Sign in first.");
            }

            if (grant.ExpiresAt <= DateTime.UtcNow)
            {
                grants.Remove(header.Substring(7).Trim());
                throw new ApiException(401, "auth_failed", "Your sign-in has expired. Sign in again.");
            }

            return grant.PlayerId;
        }

        private AuthResponse Issue(string playerId, string displayName, string username)
        {
            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var grant = new Grant { PlayerId = playerId, ExpiresAt = DateTime.UtcNow.Add(TokenLifetime) };
            grants[token] = grant;
            return new AuthResponse
            {
                playerId = playerId,
                displayName = displayName,
                accessToken = token,
                expiresAt = grant.ExpiresAt.ToString("o"),
                username = username,
            };
        }

        private static byte[] HashPassword(string password, byte[] salt)
        {
            return Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
        }

        private static ApiException Invalid(string message)
        {
            return new ApiException(400, "auth_failed", message);
        }
    }
}
