/*
 * Tests the client's backend flows (registering, logging in, creating and joining hotels) against
 * a real backend process and dedicated server processes, and checks BackendClient's error mapping
 * and retry rules against FakeBackend, a loopback HTTP server with scripted answers. The static
 * helpers are shared with other test classes. Call runs async backend calls off the engine thread.
 * Until runs frames in real time. Expired and Admitted handle the beta cut-off. Settings points
 * EnvironmentConfig at a test backend and puts it back afterwards. The hotel tests follow one
 * order: start the backend, start a registered server, then create the Game and Settings, then
 * sign in.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Backend;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Networking;
using Xunit;

namespace HotelTogether.Tests
{
    /// <summary>The client's online jobs: accounts, creating and joining hotels through the backend stand-in.</summary>
    public class OnlineTests
    {
        /// <summary>
        /// Both RegisteredServer and Settings' default use SigningKey, so the client and the
        /// dedicated server agree on the token signing key.
        /// </summary>
        internal const string ServerKey = "hotel-together-dev-server-key";
        internal const string SigningKey = "hotel-together-dev-signing-key";

        [Fact]
        public void RegistersAnAccount()
        {
            // Process.Backend hands back the backend's port through its out parameter. The using
            // declarations dispose in reverse order: settings first, then game, then backend.
            using var backend = Process.Backend(out int port);
            using var game = new Game();
            using var settings = new Settings(Url(port));
            Register(game, "alice");
            Assert.Contains("Account created — you are signed in.", game.Screen());
            // The backend's own log must record the new account, which shows the request reached
            // it.
            Assert.Contains("account alice", backend.Output);
        }

        [Fact]
        public void LogsInAndRefusesAWrongPassword()
        {
            using var backend = Process.Backend(out int port);
            // The account is registered directly over HTTP, so only the login form is exercised,
            // and the wrong password is tried first.
            Account(port, "bob", out _);
            using var game = new Game();
            using var settings = new Settings(Url(port));

            game.Do("type UserField bob", "type PasswordField wrong-password", "click LOG IN");
            Until(game, () => game.Screen().Contains("Wrong username or password."), "the refusal");
            // A refused login leaves the player signed out.
            Assert.Contains("Not signed in", game.Screen());

            game.Do("type PasswordField bob-password", "click LOG IN");
            Until(game, () => game.Screen().Contains("Signed in as bob"), "the sign-in");
            // The sign-in remembers the username alone.
            Assert.DoesNotContain("bob-password", File.ReadAllText(Path.Combine(game.DataDir, "PlayerPrefs.json")));
        }

        [Fact]
        public void SignsInForDevelopmentWithoutABackend()
        {
            using var game = new Game();
            // An empty backend URL makes LOG IN fail at once with its own message instead of
            // trying the network.
            using var settings = new Settings("");
            game.Do("click LOG IN");
            Until(game, () => game.Screen().Contains("No backend configured."), "the refusal");
        }

        [Fact]
        public void CreatesAHotelThroughTheBackend()
        {
            using var backend = Process.Backend(out int port);
            // The server must be registered and Ready before CREATE HOTEL, or the backend has
            // nothing to allocate.
            using var server = RegisteredServer(port, out int gamePort);
            using var game = new Game();
            using var settings = new Settings(Url(port));
            Register(game, "carol");

            game.Do("click CREATE HOTEL");
            // Admitted returns false after the beta cut-off, once it has checked the refusal; the
            // test stops there.
            if (!Admitted(game)) return;
            server.WaitFor("joined players=1 owner=True");
            // WaitFor returns the matching log line. Since "(code " is six characters, the
            // Substring below starts on the first character of the join code and takes its six
            // characters, which the staff room must then show.
            string allocated = backend.WaitFor($"allocated to {ServerId(server)} at 127.0.0.1:{gamePort}");
            // The creator's staff room shows the join code for friends.
            string code = allocated.Substring(allocated.IndexOf("(code ") + 6, 6);
            Until(game, () => game.Screen().Contains("|   code " + code), "the join code");
        }

        [Fact]
        public void JoinsAHotelByCode()
        {
            using var backend = Process.Backend(out int port);
            using var server = RegisteredServer(port, out _);
            // Another account creates the hotel through BackendSessionService, giving a real join
            // code for the client to type. Call keeps the await off the engine thread.
            SessionDescriptor hotel = Call(() => new BackendSessionService(Account(port, "owner", out _), 10f).CreateSessionAsync(null, 4, null)).Session;
            using var game = new Game();
            using var settings = new Settings(Url(port));
            Register(game, "dave");

            game.Do("click JOIN HOTEL");
            Assert.Contains("Enter the join code your friend gave you.", game.Screen());
            // An unknown code must come back as the backend's own refusal, which names the code,
            // before a real code is tried.
            game.Do("type JoinCodeField ZZZZZZ", "click JOIN HOTEL");
            if (Expired(game)) return;
            Until(game, () => game.Screen().Contains("No hotel with the code 'ZZZZZZ'."), "the backend's refusal");

            game.Do($"type JoinCodeField {hotel.JoinCode}", "click JOIN HOTEL");
            if (!Admitted(game)) return;
            // The server logs the joining player against the session the backend created.
            Assert.Contains($"session={hotel.SessionId} player=", server.WaitFor("event=player-connected"));
        }

        [Theory]
        [InlineData(401, "{\"code\":\"auth_failed\",\"message\":\"Wrong username or password.\"}", NetworkErrorCode.AuthFailed, "Wrong username or password.")]
        [InlineData(409, "{\"code\":\"no_such_code\",\"message\":\"?\"}", NetworkErrorCode.SessionFull, "?")]
        [InlineData(500, "", NetworkErrorCode.BackendUnavailable, null)]
        public void BackendErrorsMapToTheirCodes(int status, string body, NetworkErrorCode expected, string detail)
        {
            // Each row answers once. A 401 with a body keeps its message as the detail. A 409 with
            // "no_such_code" maps to SessionFull. A 500 with an empty body gives
            // BackendUnavailable with no detail. A count of one request shows that no POST was
            // retried.
            using var http = new FakeBackend((status, body));
            ApiResult<AuthResponse> result = Call(() => new BackendClient(http.Url).PostAsync<AuthResponse>("/auth/login", new LoginRequest()));
            Assert.False(result.Success);
            Assert.Equal(expected, result.Error);
            Assert.Equal(detail, result.Detail);
            Assert.Equal(1, http.Requests);
        }

        [Fact]
        public void BackendClientRetriesOnlyWhereItMay()
        {
            // A GET is retried after 503 and after 429, and the third answer succeeds, so three
            // requests reach the server.
            using var http = new FakeBackend((503, ""), (429, ""), (200, "{\"playerId\":\"p1\"}"));
            ApiResult<AuthResponse> got = Call(() => new BackendClient(http.Url).GetAsync<AuthResponse>("/me"));
            Assert.True(got.Success);
            Assert.Equal("p1", got.Value.playerId);
            Assert.Equal(3, http.Requests);

            // A POST is not retried after a 503: one request, reported as ServerUnavailable.
            using var once = new FakeBackend((503, ""), (200, "{}"));
            Assert.Equal(NetworkErrorCode.ServerUnavailable, Call(() => new BackendClient(once.Url).PostAsync<AuthResponse>("/auth", null)).Error);
            Assert.Equal(1, once.Requests);

            // A backend slower than the client's timeout is retried, not taken for a cancel.
            using var slow = new FakeBackend((0, ""), (200, "{\"playerId\":\"p2\"}"));
            // Status 0 makes FakeBackend never answer. The 0.5 s timeout therefore fires, and the
            // GET is retried and gets the second answer.
            Assert.Equal("p2", Call(() => new BackendClient(slow.Url, TimeSpan.FromSeconds(0.5)).GetAsync<AuthResponse>("/me")).Value?.playerId);

            // An empty base URL and a free port with nothing listening both report
            // BackendUnavailable.
            Assert.Equal(NetworkErrorCode.BackendUnavailable, Call(() => new BackendClient("").PostAsync<AuthResponse>("/auth", null)).Error);
            Assert.Equal(NetworkErrorCode.BackendUnavailable,
                Call(() => new BackendClient("http://127.0.0.1:" + Process.FreePort()).PostAsync<AuthResponse>("/auth", null)).Error);
        }

        internal static string Url(int port) => "http://127.0.0.1:" + port;

        /// <summary>A player's backend client, signed in to a new account (password: the name and "-password").</summary>
        internal static BackendClient Account(int port, string user, out string playerId)
        {
            // Registers through the HTTP API, then stores the returned access token on the client,
            // so later calls from it act as this player.
            var client = new BackendClient(Url(port));
            AuthResponse account = Call(() => client.PostAsync<AuthResponse>("/auth/register",
                new RegisterRequest { username = user, email = user + "@example.com", password = user + "-password", protocolVersion = 1 })).Value;
            client.SetPlayerToken(account.accessToken);
            playerId = account.playerId;
            return client;
        }

        /// <summary>Runs a backend call off the engine's thread, where its continuations would wait for a frame.</summary>
        internal static T Call<T>(Func<Task<T>> call) => Task.Run(call).Result;

        /// <summary>
        /// Task.Run moves the call onto a pool thread, and Wait blocks until it finishes, surfacing
        /// a failure as an AggregateException.
        /// </summary>
        internal static void Call(Func<Task> call) => Task.Run(call).Wait();

        /// <summary>Runs frames in real time until the condition holds: the other processes answer in real time.</summary>
        internal static void Until(Game game, Func<bool> condition, string what, double seconds = 20)
        {
            // A real-time stopwatch bounds the wait: 20 s by default. A condition that already
            // holds returns before any frame is run.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // On timeout the failure message includes the current screen, which shows where
                // the flow stopped.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what + "\n" + game.Screen());
                // One frame per pass, with a 5 ms sleep so the other processes get time to answer
                // between frames.
                game.Loop.Frame();
                Thread.Sleep(5);
            }
        }

        /// <summary>True, with the refusal shown, once the beta has ended.</summary>
        internal static bool Expired(Game game)
        {
            // Before the cut-off it returns false at once, without waiting for anything.
            if (!BetaAccess.IsExpired) return false;
            Until(game, () => game.Screen().Contains(BetaAccess.ExpiredPlayerMessage), "the beta refusal");
            return true;
        }

        /// <summary>True once the session flow is admitted; false, with the refusal checked, once the beta has ended.</summary>
        internal static bool Admitted(Game game)
        {
            if (Expired(game)) return false;
            // Waits for the flow to settle either way. The assertion that follows then turns a
            // Failed flow into a test failure, with the screen in the message.
            Until(game, () => GameSessionFlow.Instance.State == ClientFlowState.Connected || GameSessionFlow.Instance.State == ClientFlowState.Failed, "the admission");
            Assert.True(SessionManager.Instance.State == SessionState.Connected, game.Screen());
            return true;
        }

        private static void Register(Game game, string user)
        {
            // ModeToggle switches the form to registration. The typed password is fixed, so only
            // the user name varies.
            game.Do("click ModeToggle", $"type UserField {user}", $"type EmailField {user}@example.com", "type PasswordField secret-password", "click REGISTER");
            Until(game, () => game.Screen().Contains("Signed in as " + user), "the registration");
        }

        /// <summary>A dedicated server registered with the backend stand-in, waiting for a session.</summary>
        private static Process RegisteredServer(int backendPort, out int gamePort)
        {
            // FreePort picks an unused port for the game traffic. Its health port is passed as 0.
            gamePort = Process.FreePort();
            var server = Process.Server($"-port {gamePort} -health-port 0 -backend-url {Url(backendPort)} -server-auth-token {ServerKey} -token-signing-key {SigningKey}");
            // After the beta cut-off the server exits instead of registering, so the wait targets
            // that exit line.
            if (BetaAccess.IsExpired) server.WaitFor("exiting (MaxDurationReached)");
            else server.WaitFor("Registering -> Ready (registered)");
            return server;
        }

        /// <summary>The instance id in the server's structured log.</summary>
        internal static string ServerId(Process server)
        {
            string log = server.Output;
            // " server=" is eight characters, so start lands on the id, which runs up to the next
            // space. For example, "... server=a1 role=..." gives "a1".
            int start = log.IndexOf(" server=", StringComparison.Ordinal) + 8;
            return log.Substring(start, log.IndexOf(' ', start) - start);
        }

        /// <summary>The game's environment settings for one test; they live for the whole run, so they are put back.</summary>
        internal sealed class Settings : IDisposable
        {
            /// <summary>
            /// EnvironmentConfig.Instance lives for the whole test run, which is why the
            /// constructor keeps the previous values for Dispose.
            /// </summary>
            private readonly EnvironmentConfig config = EnvironmentConfig.Instance;
            private readonly string previousBackendUrl, previousSigningKey;

            public Settings(string backendUrl, int localPort = 0, string signingKey = null)
            {
                previousBackendUrl = config.BackendUrl;
                previousSigningKey = config.LocalTokenSigningKey;
                config.BackendUrl = backendUrl;
                if (localPort > 0) config.LocalServerPort = localPort;
                // A null signing key falls back to SigningKey, the one the registered test servers
                // use.
                config.LocalTokenSigningKey = signingKey ?? SigningKey;
                // Resetting ServiceFactory makes services built from here on read the changed
                // config; Dispose resets again after restoring it.
                ServiceFactory.Reset();
            }

            public void Dispose()
            {
                config.BackendUrl = previousBackendUrl;
                config.LocalTokenSigningKey = previousSigningKey;
                ServiceFactory.Reset();
            }
        }

        /// <summary>A loopback HTTP server giving the listed answers in turn (status 0: no answer).</summary>
        private sealed class FakeBackend : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly ConcurrentQueue<(int status, string body)> answers;
            /// <summary>
            /// The URL reserves a free port when the object is created, and the listener's prefix
            /// is built from it.
            /// </summary>
            public readonly string Url = "http://127.0.0.1:" + Process.FreePort();
            /// <summary>
            /// Counted with Interlocked, because Serve runs on a pool thread while the test reads
            /// the count.
            /// </summary>
            public int Requests;

            public FakeBackend(params (int status, string body)[] answers)
            {
                // The queue keeps the answers in the order given. Each request takes the next one.
                this.answers = new ConcurrentQueue<(int, string)>(answers);
                listener.Prefixes.Add(Url + "/");
                listener.Start();
                // Serve runs in the background, not awaited, and keeps taking requests until the
                // answers run out.
                Task.Run(Serve);
            }

            private async Task Serve()
            {
                // An answer is dequeued before its request is awaited, so once the queue is empty
                // no further request is accepted or answered.
                while (listener.IsListening && answers.TryDequeue(out var answer))
                {
                    HttpListenerContext context = await listener.GetContextAsync();
                    Interlocked.Increment(ref Requests);
                    // Status 0 leaves the request open with no response, so the client waits until
                    // its own timeout.
                    if (answer.status == 0) continue;
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.body);
                    context.Response.StatusCode = answer.status;
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
            }

            /// <summary>
            /// Closing the listener stops it; IsListening turns false, which ends Serve's loop.
            /// </summary>
            public void Dispose() => listener.Close();
        }
    }
}
