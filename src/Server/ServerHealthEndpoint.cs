/*
 * Serves management probes over raw TCP without a web framework. Start binds a TcpListener and
 * starts a background thread running Loop, which accepts one connection at a time, handles it and
 * closes it. Handle reads a single chunk, keeps only the request line and routes the path:
 * liveness and readiness get JSON built from ServerLifecycle, /metrics gets ServerMetrics'
 * Prometheus text, anything else gets 404, and non-GET methods get 405. Respond writes a fixed
 * header set and the body. Dispose clears _running and stops the listener, which makes the pending
 * accept throw so the loop can exit.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace HotelTogether.Server
{
    /// <summary>
    /// A deliberately small HTTP/1.1 responder for management probes and Prometheus scraping.
    ///
    /// The server is simulation software serving a handful of endpoints, so this replaces what
    /// would otherwise be an ASP.NET dependency and a second security surface with about a page
    /// of code. It never parses request bodies and never accepts POST.
    /// </summary>
    public class ServerHealthEndpoint : IDisposable
    {
        private readonly ServerLifecycle _lifecycle;
        private readonly ServerMetrics _metrics;
        private readonly int _port;
        private readonly string _bindAddress;

        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _running;

        public ServerHealthEndpoint(ServerLifecycle lifecycle, ServerMetrics metrics, int port, string bindAddress = "0.0.0.0")
        {
            _lifecycle = lifecycle;
            _metrics = metrics;
            _port = port;
            _bindAddress = bindAddress;
        }

        public bool IsRunning => _running;

        public bool Start()
        {
            // Returns false without binding when already running or when the port is zero or
            // negative, so a port of 0 turns the endpoint off instead of picking an ephemeral
            // port.
            if (_running || _port <= 0) return false;

            try
            {
                // A bind address that does not parse as an IP, such as a host name, falls back to
                // all interfaces, while the log line still shows the configured text.
                var address = IPAddress.TryParse(_bindAddress, out var parsed) ? parsed : IPAddress.Any;
                _listener = new TcpListener(address, _port);
                _listener.Start();
                // Set only after the listener has started, so a bind failure leaves IsRunning
                // false and the catch below reports it.
                _running = true;

                // A background thread does not keep the process alive when the rest of the server
                // exits.
                _thread = new Thread(Loop) { IsBackground = true, Name = "HotelTogether-Health" };
                _thread.Start();

                ServerLog.Event("health", $"management endpoint listening on {_bindAddress}:{_port}");
                return true;
            }
            catch (Exception exception)
            {
                ServerLog.Warn("health", $"could not start the management endpoint on port {_port}: {exception.Message}");
                _running = false;
                return false;
            }
        }

        private void Loop()
        {
            // Clients are served one after another on this single thread, so a slow client delays
            // later ones until its 2-second timeouts expire.
            while (_running)
            {
                TcpClient client = null;
                try
                {
                    // Throws once Dispose stops the listener; the empty catch swallows that, and
                    // the loop then ends because _running is already false. Errors while handling
                    // a client are dropped the same way, and finally still closes the client.
                    client = _listener.AcceptTcpClient();
                    client.ReceiveTimeout = 2000;
                    client.SendTimeout = 2000;
                    Handle(client);
                }
                catch (Exception)
                {
                }
                finally
                {
                    try { client?.Close(); } catch { }
                }
            }
        }

        private void Handle(TcpClient client)
        {
            using var stream = client.GetStream();

            // Only the request line matters; everything else is ignored deliberately.
            var buffer = new byte[1024];
            // A single Read: only what arrived in the first segment, up to 1024 bytes, is
            // examined.
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0) return;

            string request = Encoding.ASCII.GetString(buffer, 0, read);
            int lineEnd = request.IndexOf('\r');
            // "GET /metrics HTTP/1.1\r\nHost: x" becomes "GET /metrics HTTP/1.1"; without a CR,
            // the whole text is kept.
            if (lineEnd > 0) request = request.Substring(0, lineEnd);

            string[] parts = request.Split(' ');
            string method = parts.Length > 0 ? parts[0] : string.Empty;
            string path = parts.Length > 1 ? parts[1] : "/";

            if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
            {
                Respond(stream, 405, "text/plain", "method not allowed");
                return;
            }

            // Paths match exactly, so "/metrics?x=1" or a trailing slash gets 404, as does the "/"
            // default used when no path was sent.
            switch (path)
            {
                case "/health/live":
                {
                    // Liveness passes when no lifecycle is attached, while readiness below
                    // requires one; in both cases a null lifecycle leaves "state" empty.
                    bool live = _lifecycle == null || _lifecycle.IsLive;
                    Respond(stream, live ? 200 : 503, "application/json",
                        $"{{\"status\":\"{(live ? "alive" : "failed")}\",\"state\":\"{_lifecycle?.State}\"}}");
                    break;
                }
                case "/health/ready":
                {
                    bool ready = _lifecycle != null && _lifecycle.IsReady;
                    Respond(stream, ready ? 200 : 503, "application/json",
                        $"{{\"status\":\"{(ready ? "ready" : "not-ready")}\",\"state\":\"{_lifecycle?.State}\"," +
                        $"\"players\":{_metrics?.PlayersConnected ?? 0},\"maxPlayers\":{_metrics?.MaxPlayers ?? 0}}}");
                    break;
                }
                case "/metrics":
                    Respond(stream, 200, "text/plain; version=0.0.4", _metrics != null ? _metrics.ToPrometheus() : string.Empty);
                    break;
                default:
                    Respond(stream, 404, "text/plain", "not found");
                    break;
            }
        }

        private static void Respond(NetworkStream stream, int status, string contentType, string body)
        {
            var payload = Encoding.UTF8.GetBytes(body ?? string.Empty);
            // Only 200, 404 and 405 have their own reason phrases; 503 takes the default arm.
            string reason = status switch { 200 => "OK", 404 => "Not Found", 405 => "Method Not Allowed", _ => "Service Unavailable" };

            var builder = new StringBuilder(160);
            builder.Append("HTTP/1.1 ").Append(status).Append(' ').Append(reason).Append("\r\n");
            builder.Append("Content-Type: ").Append(contentType).Append("\r\n");
            // Counts UTF-8 bytes of the encoded payload, not characters, so multi-byte text still
            // gets a correct length.
            builder.Append("Content-Length: ").Append(payload.Length).Append("\r\n");
            builder.Append("Cache-Control: no-store\r\n");
            // Matches Loop closing every client after one response.
            builder.Append("Connection: close\r\n\r\n");

            var header = Encoding.ASCII.GetBytes(builder.ToString());
            stream.Write(header, 0, header.Length);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            // Cleared before Stop so the resulting accept exception ends Loop instead of letting
            // it retry; the thread is not joined.
            _running = false;
            try { _listener?.Stop(); } catch { }
            _listener = null;
            _thread = null;
        }
    }
}
