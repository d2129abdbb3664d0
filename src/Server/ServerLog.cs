/*
 * Formats each record as one key=value line and sends it to Unity's Debug log at a matching
 * severity. The correlation IDs and minimum level are static fields that Configure fills from a
 * ServerConfig; until then they read "-" and "info". Event, Debug, Warn and Error only pass a
 * fixed level to Write, which drops records ranked below the minimum.
 */
using System;
using System.Text;
using UnityEngine;

namespace HotelTogether.Server
{
    /// <summary>
    /// Structured, level-filtered logging for the dedicated server.
    ///
    /// Every record carries the instance, session and (for player events) player correlation
    /// identifiers so a control-plane aggregator can reconstruct what happened on a server
    /// without parsing free text. Container runtimes capture standard output, so these lines
    /// are forwarded directly without any logging framework being required.
    /// </summary>
    public static class ServerLog
    {
        public static string ServerInstanceId = "-";
        public static string SessionId = "-";
        public static string Region = "-";
        public static string BuildId = "-";

        /// <summary>The lowest severity that is emitted. Lower severities are suppressed.</summary>
        public static string MinimumLevel = "info";

        public static void Configure(ServerConfig config)
        {
            // A null config keeps whatever values are already set.
            if (config == null) return;

            // Blank or whitespace values become "-" through Value, so every key in a line has a
            // non-empty token.
            ServerInstanceId = Value(config.ServerInstanceId);
            SessionId = Value(config.SessionId);
            Region = Value(config.Region);
            BuildId = Value(config.BuildId);
            // Lowercased so "WARN" matches the names in Rank; unknown text such as "verbose" ranks
            // as info.
            MinimumLevel = string.IsNullOrWhiteSpace(config.LogLevel) ? "info" : config.LogLevel.ToLowerInvariant();
        }

        public static void Event(string eventName, string message, string playerId = null)
            => Write("info", eventName, message, playerId);

        public static void Debug(string eventName, string message, string playerId = null)
            => Write("debug", eventName, message, playerId);

        public static void Warn(string eventName, string message, string playerId = null)
            => Write("warn", eventName, message, playerId);

        public static void Error(string eventName, string message, string playerId = null)
            => Write("error", eventName, message, playerId);

        private static void Write(string level, string eventName, string message, string playerId)
        {
            if (!ShouldLog(level)) return;

            var builder = new StringBuilder(160);
            // UTC with milliseconds and a literal Z suffix.
            builder.Append("ts=").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
            builder.Append(" level=").Append(level);
            builder.Append(" server=").Append(ServerInstanceId);
            builder.Append(" session=").Append(SessionId);
            // The player key is left out entirely when no id is given.
            if (!string.IsNullOrEmpty(playerId)) builder.Append(" player=").Append(playerId);
            builder.Append(" event=").Append(eventName);
            builder.Append(" msg=\"").Append(Escape(message)).Append('"');

            var line = builder.ToString();
            // Debug and info records both go to Debug.Log; only warn and error change the Unity
            // log type.
            switch (level)
            {
                case "error": UnityEngine.Debug.LogError(line); break;
                case "warn": UnityEngine.Debug.LogWarning(line); break;
                default: UnityEngine.Debug.Log(line); break;
            }
        }

        private static bool ShouldLog(string level)
        {
            // Unknown names on either side rank as info (2). Example: with a minimum of "warn"
            // (3), Event (2) is suppressed while Warn and Error pass; "trace" (0) lets everything
            // through.
            static int Rank(string value) => value switch
            {
                "trace" => 0,
                "debug" => 1,
                "info" => 2,
                "warn" => 3,
                "error" => 4,
                _ => 2,
            };

            return Rank(level) >= Rank(MinimumLevel);
        }

        private static string Escape(string message)
        {
            if (string.IsNullOrEmpty(message)) return string.Empty;
            // Backslashes are doubled, double quotes become single quotes, and line breaks become
            // spaces, so each record stays on one line with an unambiguous closing quote.
            return message.Replace("\\", "\\\\").Replace("\"", "'").Replace('\n', ' ').Replace('\r', ' ');
        }

        public static void EventOrInfo(string eventName, string message)
        {
            // Writes only when running as a dedicated server; otherwise nothing is logged.
            if (HotelTogether.Core.GameRuntime.IsDedicatedServer) Event(eventName, message);
        }

        private static string Value(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
    }
}
