/*
 * Holds gauges, counters and identity labels as public fields that callers set directly, and
 * renders them as Prometheus text in ToPrometheus for the /metrics probe. RecordFrame sums
 * per-frame deltas and publishes an averaged frame time every 120 samples. _gate guards that
 * published average and the rendering pass; the other fields are read without taking it. Every
 * series carries server, session, region and build labels, except the per-state series, which
 * carries server and state.
 */
using System;
using System.Globalization;
using System.Text;

namespace HotelTogether.Server
{
    /// <summary>
    /// A small, dependency-free metrics snapshot exposed over the management endpoint in a
    /// Prometheus-compatible text format.
    ///
    /// Gauges and counters are held in plain fields rather than a metrics library: the server
    /// deliberately avoids pulling another dependency in, and the surface area here is a
    /// handful of numbers that change at human timescales.
    /// </summary>
    public class ServerMetrics
    {
        public string ServerInstanceId = "-";
        public string SessionId = "-";
        public string Region = "-";
        public string BuildId = "-";
        /// <summary>
        /// Kept as text and compared case-insensitively with enum names when rendering; a value
        /// that matches no name leaves every state series at 0.
        /// </summary>
        public string State = ServerState.Starting.ToString();
        public string ShutdownReason = "-";

        // Gauges
        public int PlayersConnected;
        public int PlayersReserved;
        public int MaxPlayers;
        public int ActiveGuests;
        public int ActiveRequests;
        public int ShiftNumber;

        // Counters
        public long PlayersAdmitted;
        public long PlayersRejected;
        public long PlayerDisconnects;
        public long Reconnects;
        public long BackendRequestFailures;
        public long ResultsSubmitted;

        public double UptimeSeconds;
        public double SessionDurationSeconds;
        public double FrameMillisecondsAverage;

        /// <summary>
        /// Held while writing FrameMillisecondsAverage and for the whole of ToPrometheus, so a
        /// scrape never sees a half-updated average.
        /// </summary>
        private readonly object _gate = new object();
        private double _frameAccumulator;
        private int _frameSamples;

        public void RecordFrame(float deltaTime)
        {
            // deltaTime is in seconds and is summed as milliseconds.
            _frameAccumulator += deltaTime * 1000d;
            _frameSamples++;

            // Smooth over a fixed window rather than reporting a noisy per-frame value.
            if (_frameSamples >= 120)
            {
                // Example: 120 frames of 0.016 s accumulate 1920 ms, giving an average of 16 ms,
                // after which both the sum and the count restart from zero.
                lock (_gate)
                {
                    FrameMillisecondsAverage = _frameAccumulator / _frameSamples;
                }
                _frameAccumulator = 0;
                _frameSamples = 0;
            }
        }

        public string ToPrometheus()
        {
            lock (_gate)
            {
                var builder = new StringBuilder(1024);
                // Built once per scrape and shared by all gauges and counters; null or empty IDs
                // render as "-".
                var labels = $"{{server=\"{Escape(ServerInstanceId)}\",session=\"{Escape(SessionId)}\",region=\"{Escape(Region)}\",build=\"{Escape(BuildId)}\"}}";

                // Fixed at 1, since producing this text at all shows the process is responding.
                Gauge(builder, "hotel_server_up", "1 while the process is running", labels, 1);
                Gauge(builder, "hotel_server_uptime_seconds", "Process uptime", labels, UptimeSeconds);
                Gauge(builder, "hotel_server_players_connected", "Players currently connected", labels, PlayersConnected);
                Gauge(builder, "hotel_server_players_reserved", "Seats held for a reconnect", labels, PlayersReserved);
                Gauge(builder, "hotel_server_players_max", "Seat capacity", labels, MaxPlayers);
                Gauge(builder, "hotel_server_guests_active", "Guests simulated right now", labels, ActiveGuests);
                Gauge(builder, "hotel_server_requests_active", "Open guest requests", labels, ActiveRequests);
                Gauge(builder, "hotel_server_shift_number", "Current shift number", labels, ShiftNumber);
                Gauge(builder, "hotel_server_session_duration_seconds", "Time since the first player connected", labels, SessionDurationSeconds);
                Gauge(builder, "hotel_server_frame_milliseconds", "Rolling average frame time", labels, FrameMillisecondsAverage);

                Counter(builder, "hotel_server_players_admitted_total", "Connections approved", labels, PlayersAdmitted);
                Counter(builder, "hotel_server_players_rejected_total", "Connections refused", labels, PlayersRejected);
                Counter(builder, "hotel_server_player_disconnects_total", "Player disconnects", labels, PlayerDisconnects);
                Counter(builder, "hotel_server_reconnects_total", "Successful reconnects", labels, Reconnects);
                Counter(builder, "hotel_server_backend_failures_total", "Failed backend calls", labels, BackendRequestFailures);
                Counter(builder, "hotel_server_results_submitted_total", "Session results accepted by the backend", labels, ResultsSubmitted);

                builder.Append("# HELP hotel_server_state Current lifecycle state (1 for the active state)\n");
                builder.Append("# TYPE hotel_server_state gauge\n");
                // One series per enum member. Example: with State "Running", the Running series
                // reads 1 and every other state reads 0.
                foreach (ServerState state in Enum.GetValues(typeof(ServerState)))
                {
                    var active = string.Equals(State, state.ToString(), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    builder.Append("hotel_server_state{server=\"").Append(Escape(ServerInstanceId))
                           .Append("\",state=\"").Append(state).Append("\"} ").Append(active).Append('\n');
                }

                return builder.ToString();
            }
        }

        private static void Gauge(StringBuilder builder, string name, string help, string labels, double value)
        {
            builder.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
            builder.Append("# TYPE ").Append(name).Append(" gauge\n");
            // "0.###" with the invariant culture renders 16.66667 as 16.667 and whole numbers
            // without decimals, always using '.' regardless of the host culture.
            builder.Append(name).Append(labels).Append(' ').Append(value.ToString("0.###", CultureInfo.InvariantCulture)).Append('\n');
        }

        private static void Counter(StringBuilder builder, string name, string help, string labels, long value)
        {
            builder.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
            builder.Append("# TYPE ").Append(name).Append(" counter\n");
            // Counters are written as whole numbers in the invariant culture.
            builder.Append(name).Append(labels).Append(' ').Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }

        private static string Escape(string value)
            => string.IsNullOrEmpty(value) ? "-" : value.Replace("\"", string.Empty).Replace("\\", string.Empty);
    }
}
