using System;
using System.Globalization;
using System.Net;
using UnityEngine;

namespace HotelTogether.Server
{
    /// <summary>
    /// The dedicated server's settings. Each is read from the command line (<c>-max-players 4</c>)
    /// and, where the command line is silent, from the matching environment variable: HT_ and the
    /// flag without its dash, upper case, dashes as underscores (<c>HT_MAX_PLAYERS</c>).
    ///
    /// Load never fails; <see cref="Validate"/> names the first setting that cannot work.
    /// </summary>
    public class ServerConfig
    {
        /// <summary>Game (Netcode) port.</summary>
        public int Port { get; private set; }
        /// <summary>Management port for /health and /metrics; 0 turns the endpoint off.</summary>
        public int HealthPort { get; private set; }
        /// <summary>Address the management endpoint binds to and the host registered with the backend.</summary>
        public string BindAddress { get; private set; }
        public string BackendUrl { get; private set; }
        public string ServerAuthToken { get; private set; }
        public string ServerInstanceId { get; private set; }
        /// <summary>Empty until set here, by registration or by the first admitted token.</summary>
        public string SessionId { get; set; }
        public string Region { get; private set; }
        public string BuildId { get; private set; }
        public int MaxPlayers { get; private set; }
        public string LogLevel { get; private set; }
        public string TokenSigningKey { get; private set; }
        public bool AllowInsecureTokens { get; private set; }
        public bool AllowJoinInProgress { get; private set; }
        public float ReconnectWindowSeconds { get; private set; }

        public bool HasBackend => !string.IsNullOrWhiteSpace(BackendUrl);

        /// <summary>The first value that could not be parsed, kept for Validate.</summary>
        private string _problem;

        public static ServerConfig Load(string[] arguments)
        {
            var config = new ServerConfig();
            config.Port = config.Int(arguments, "-port", 7777);
            config.HealthPort = config.Int(arguments, "-health-port", 8080);
            config.BindAddress = Read(arguments, "-bind-address") ?? "127.0.0.1";
            config.BackendUrl = Read(arguments, "-backend-url") ?? string.Empty;
            config.ServerAuthToken = Read(arguments, "-server-auth-token") ?? string.Empty;
            config.ServerInstanceId = Read(arguments, "-server-instance-id")
                                      ?? $"{Environment.MachineName.ToLowerInvariant()}-{Environment.ProcessId}";
            config.SessionId = Read(arguments, "-session-id") ?? string.Empty;
            config.Region = Read(arguments, "-region") ?? "local";
            config.BuildId = Read(arguments, "-build-id") ?? Application.version;
            config.MaxPlayers = config.Int(arguments, "-max-players", 4);
            config.LogLevel = Read(arguments, "-log-level") ?? "info";
            config.TokenSigningKey = Read(arguments, "-token-signing-key") ?? string.Empty;
            config.AllowInsecureTokens = config.Bool(arguments, "-allow-insecure-tokens", false);
            config.AllowJoinInProgress = config.Bool(arguments, "-allow-join-in-progress", true);
            config.ReconnectWindowSeconds = config.Int(arguments, "-reconnect-window-seconds", 60);
            return config;
        }

        /// <summary>The first reason these settings cannot work, or null when they can.</summary>
        public string Validate()
        {
            if (_problem != null) return _problem;
            if (Port < 1 || Port > 65535) return $"-port {Port} is outside 1-65535";
            if (HealthPort < 0 || HealthPort > 65535) return $"-health-port {HealthPort} is outside 0-65535 (0 turns it off)";
            if (HealthPort == Port) return $"-health-port and -port are both {Port}";
            if (!IPAddress.TryParse(BindAddress, out _)) return $"-bind-address '{BindAddress}' is not an IP address";
            if (MaxPlayers < 1) return $"-max-players {MaxPlayers} is below 1";
            if (string.IsNullOrEmpty(TokenSigningKey) && !AllowInsecureTokens)
                return "no -token-signing-key (HT_TOKEN_SIGNING_KEY) and insecure tokens are not allowed";
            if (HasBackend && !Uri.TryCreate(BackendUrl, UriKind.Absolute, out _))
                return $"-backend-url '{BackendUrl}' is not an absolute URL";
            if (HasBackend && string.IsNullOrEmpty(ServerAuthToken))
                return "a backend is set but no -server-auth-token (HT_SERVER_AUTH_TOKEN)";
            return null;
        }

        /// <summary>
        /// The value after <paramref name="flag"/>, else its environment variable, else null. A
        /// switch with no value after it (the last argument, or another flag next) reads "true".
        /// </summary>
        private static string Read(string[] arguments, string flag, bool isSwitch = false)
        {
            for (int i = 0; i < arguments.Length; i++)
            {
                if (!string.Equals(arguments[i], flag, StringComparison.OrdinalIgnoreCase)) continue;
                bool hasValue = i + 1 < arguments.Length && !(isSwitch && arguments[i + 1].StartsWith("-"));
                if (!hasValue) return isSwitch ? "true" : string.Empty;
                return arguments[i + 1];
            }

            // An empty variable counts as unset.
            var variable = Environment.GetEnvironmentVariable("HT_" + flag.Substring(1).Replace('-', '_').ToUpperInvariant());
            return string.IsNullOrEmpty(variable) ? null : variable;
        }

        private int Int(string[] arguments, string flag, int fallback)
        {
            var text = Read(arguments, flag);
            if (text == null) return fallback;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return value;
            _problem ??= $"{flag} '{text}' is not a whole number";
            return fallback;
        }

        private bool Bool(string[] arguments, string flag, bool fallback)
        {
            var text = Read(arguments, flag, isSwitch: true);
            if (text == null) return fallback;
            if (text == "1" || text == "0") return text == "1";
            if (bool.TryParse(text, out var value)) return value;
            _problem ??= $"{flag} '{text}' is not true or false";
            return fallback;
        }
    }
}
