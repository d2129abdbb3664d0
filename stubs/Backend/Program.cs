// Stand-in of the game's backend web service: a small HTTP/1.1 server on 127.0.0.1 serving the /v1 API that the
// game's BackendClient, BackendAuthenticationService, BackendSessionService and ServerBackendGateway call. State is
// in memory and lives as long as the process. One line per request goes to stdout: method, path, status, and a note.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Backend
{
    /// <summary>A refusal: the HTTP status and the wire code (a NetworkErrorCode name in snake_case).</summary>
    public class ApiException : Exception
    {
        public readonly int Status;
        public readonly string Code;

        public ApiException(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Development keys. The signing key is EnvironmentConfig.json's LocalTokenSigningKey; the game has no default
        /// server key, so a dedicated server is given this one with -server-auth-token.
        /// </summary>
        public const string DefaultSigningKey = "hotel-together-dev-signing-key";
        public const string DefaultServerKey = "hotel-together-dev-server-key";
        public const int DefaultPort = 5080;

        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>Set by a handler to say what the request did; printed on its log line.</summary>
        public static string Note;

        private static string serverKey = DefaultServerKey;

        public static int Main(string[] args)
        {
            int port = DefaultPort;
            string signingKey = DefaultSigningKey;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--server-key": serverKey = args[i + 1]; break;
                    case "--signing-key": signingKey = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine($"unknown option {args[i]}; usage: Backend [--port {DefaultPort}] [--server-key KEY] [--signing-key KEY]");
                        return 2;
                }
            }

            var accounts = new Accounts();
            var sessions = new Sessions(signingKey);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            bool defaults = serverKey == DefaultServerKey && signingKey == DefaultSigningKey;
            Console.WriteLine($"backend stand-in listening on http://127.0.0.1:{port}/v1 (keys: {(defaults ? "the development defaults" : "from the command line")})");
            while (true)
            {
                Handle(listener.GetContext(), accounts, sessions);
            }
        }

        private static void Handle(HttpListenerContext context, Accounts accounts, Sessions sessions)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            string requestId = "req-" + RandomHex(6);
            int status = 200;
            object body;
            Note = null;
            try
            {
                body = Route(request, path, accounts, sessions);
            }
            catch (ApiException refusal)
            {
                status = refusal.Status;
                body = new ApiErrorResponse { code = refusal.Code, message = refusal.Message, requestId = requestId };
                Note = $"{refusal.Code}: {refusal.Message}";
            }
            catch (JsonException)
            {
                status = 400;
                body = new ApiErrorResponse { code = "unknown", message = "The body is not valid JSON.", requestId = requestId };
            }

            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
            try
            {
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.Headers["X-Request-Id"] = requestId;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
            catch (Exception exception) when (exception is ObjectDisposedException || exception is HttpListenerException || exception is IOException)
            {
                // The caller hung up, or HttpListener answered by itself (411 for a POST without Content-Length).
                Note = "(no answer sent: " + exception.GetType().Name + ") " + Note;
            }

            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {request.HttpMethod} {path} {status}{(Note != null ? "  " + Note : "")}");
        }

        private static object Route(HttpListenerRequest request, string path, Accounts accounts, Sessions sessions)
        {
            string method = request.HttpMethod;
            switch (method + " " + path)
            {
                case "POST /v1/auth/register": return accounts.Register(Read<RegisterRequest>(request));
                case "POST /v1/auth/login": return accounts.Login(Read<LoginRequest>(request));
                case "POST /v1/auth": return accounts.SignIn(Read<AuthRequest>(request));
                case "POST /v1/sessions":
                    return sessions.Create(accounts.Player(request), Read<CreateSessionRequest>(request), request.Headers["Idempotency-Key"]);
                case "POST /v1/sessions/join": return sessions.Join(accounts.Player(request), Read<JoinSessionRequest>(request));
            }

            // "", "v1", then the route's segments.
            string[] parts = path.Split('/');
            if (parts.Length == 4 && parts[1] == "v1" && parts[2] == "sessions" && method == "GET") return sessions.Get(accounts.Player(request), parts[3]);

            if (parts.Length == 5 && parts[1] == "v1" && parts[2] == "sessions" && parts[4] == "leave" && method == "POST")
            {
                return sessions.Leave(accounts.Player(request), parts[3]);
            }

            if (parts.Length >= 4 && parts[1] == "v1" && parts[2] == "game-servers")
            {
                CheckServerKey(request);
                switch (method + " " + string.Join('/', parts, 3, parts.Length - 3))
                {
                    case "POST register": return sessions.Register(Read<GameServerRegistrationRequest>(request));
                    case "POST heartbeat": return sessions.Heartbeat(Read<HeartbeatRequest>(request));
                    case "POST session-started": return sessions.Started(Read<SessionLifecycleRequest>(request));
                    case "POST session-ended": return sessions.Ended(Read<SessionLifecycleRequest>(request));
                    case "POST session-result": return sessions.Result(Read<SessionResultRequest>(request));
                    case "POST shutdown": return sessions.Shutdown(Read<SessionLifecycleRequest>(request));
                }

                if (parts.Length == 6 && parts[3] == "sessions" && parts[5] == "progression" && method == "GET") return sessions.Progression(parts[4]);
            }

            throw new ApiException(404, "unknown", $"No endpoint {method} {path}.");
        }

        private static T Read<T>(HttpListenerRequest request) where T : new()
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            string text = reader.ReadToEnd();
            return string.IsNullOrWhiteSpace(text) ? new T() : JsonSerializer.Deserialize<T>(text, Json) ?? new T();
        }

        private static void CheckServerKey(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? string.Empty;
            byte[] given = Encoding.UTF8.GetBytes(header.StartsWith("ServerKey ", StringComparison.Ordinal) ? header.Substring(10).Trim() : string.Empty);
            if (!CryptographicOperations.FixedTimeEquals(given, Encoding.UTF8.GetBytes(serverKey)))
            {
                throw new ApiException(401, "auth_failed", "Game-server calls need 'Authorization: ServerKey <key>' with this service's server key.");
            }
        }

        public static string RandomHex(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }
    }
}
