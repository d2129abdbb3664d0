/*
 * Tests the dedicated server from two sides. Some tests launch the server and backend as processes
 * and check their log lines, health and metrics answers, and backend request logs. Others drive
 * ConnectionToken, ServerLifecycle, PlayerSlots, DedicatedServerApprovalHandler,
 * ServerHealthEndpoint and ServerConfig directly in the test process. Those tests inject the clock
 * and the is-running flag through the Handler helper. Started and BetaAccess.IsExpired let a test
 * end early once the beta has ended, after checking that the server refused to run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using HotelTogether.Backend;
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Networking;
using HotelTogether.Server;
using HotelTogether.Shift;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static HotelTogether.Tests.OnlineTests;

namespace HotelTogether.Tests
{
    /// <summary>The dedicated server's jobs, run as its own process, and the rules it admits players and answers probes by.</summary>
    public class ServerTests
    {
        [Fact]
        public void StartsHeadlessWithItsConfigurationAndStopsOnInvalidSettings()
        {
            int port = Process.FreePort();
            using (var server = Process.Server($"-port {port} -health-port 0 -token-signing-key {SigningKey} -max-players 3 -region test-region"))
            {
                if (!Started(server)) return;
                Assert.Contains($"event=config msg=\"port={port} management=127.0.0.1:0 backend=none region=test-region maxPlayers=3", server.Output);
                Assert.Contains($"event=network msg=\"game server listening on port {port}\"", server.Output);
                Assert.Contains("Registering -> Ready (unmanaged)", server.Output);
            }

            // The first server is disposed by now, so this one gets the same port. It must fail
            // validation on -max-players 0 and exit with a nonzero code before it listens.
            using var invalid = Process.Server($"-port {port} -max-players 0 -token-signing-key {SigningKey}");
            Assert.Contains("level=error", invalid.WaitFor("event=shutdown msg=\"-max-players 0 is below 1\""));
            invalid.WaitFor("exiting (ConfigurationInvalid)");
            WaitForExit(invalid);
            Assert.NotEqual(0, invalid.ExitCode);
            Assert.DoesNotContain("game server listening", invalid.Output);
        }

        [Fact]
        public void AnswersHealthAndMetricsFromTheLiveServer()
        {
            int health = Process.FreePort();
            using var server = Process.Server($"-port {Process.FreePort()} -health-port {health} -token-signing-key {SigningKey} -max-players 2 -region r1");
            if (!Started(server)) return;
            using var http = new HttpClient();
            string url = "http://127.0.0.1:" + health;

            // Both probes report the lifecycle state. The ready probe also gives the seat count,
            // here 0 of the configured 2.
            Assert.Equal("{\"status\":\"alive\",\"state\":\"Ready\"}", http.GetStringAsync(url + "/health/live").Result);
            Assert.Equal("{\"status\":\"ready\",\"state\":\"Ready\",\"players\":0,\"maxPlayers\":2}", http.GetStringAsync(url + "/health/ready").Result);
            string metrics = http.GetStringAsync(url + "/metrics").Result;
            // Metric labels carry the server id. With no session, the session label is "-".
            Assert.Contains($"hotel_server_players_max{{server=\"{ServerId(server)}\",session=\"-\",region=\"r1\"", metrics);
            Assert.Contains($"hotel_server_state{{server=\"{ServerId(server)}\",state=\"Ready\"}} 1", metrics);
        }

        [Fact]
        public void ReportsItsLifeToTheBackend()
        {
            using var backend = Process.Backend(out int port);
            // A player account creates a session through the backend so that the server can be
            // started for that session id.
            string session = Call(() => Account(port, "erin", out _).PostAsync<SessionResponse>("/sessions", new CreateSessionRequest { maxPlayers = 4, protocolVersion = 1 })).Value.sessionId;

            string[] settings = { "-backend-url", Url(port), "-server-auth-token", ServerKey, "-token-signing-key", SigningKey, "-session-id", session };
            // A stored result for the session exists before the server starts. The server must
            // load it and log it as its starting progression.
            Call(() => Operator(port).PostAsync<EmptyResponse>("/game-servers/session-result",
                new SessionResultRequest { sessionId = session, resultId = "r1", shiftNumber = 3, money = 1234, reputation = 4.5f, upgradeMask = 5 }));

            using var server = Process.Server($"-port {Process.FreePort()} -health-port 0 {string.Join(' ', settings)}");
            // With a session id given, the test waits for Running rather than Ready.
            if (!Started(server, "-> Running")) return;
            Assert.Contains("event=progression msg=\"shift=3 money=1234 reputation=4.5 upgrades=5\"", server.Output);
            Assert.Contains($"session {session} running on {ServerId(server)}", backend.WaitFor("POST /v1/game-servers/session-started 200"));
            backend.WaitFor("POST /v1/game-servers/heartbeat 200");

            // The process id is the part of the server id after its last dash. Signal 15 is POSIX
            // SIGTERM, and kill returns 0 when the signal was sent.
            Assert.Equal(0, kill(int.Parse(ServerId(server).Substring(ServerId(server).LastIndexOf('-') + 1)), 15));
            server.WaitFor("Draining -> EndingSession");
            WaitForExit(server);
            // Both the session end and the server's shutdown reach the backend with the
            // OperatorSignal reason.
            Assert.Contains($"session {session} ended (OperatorSignal)", backend.WaitFor("POST /v1/game-servers/session-ended 200"));
            Assert.Contains($"server {ServerId(server)} gone (OperatorSignal)", backend.WaitFor("POST /v1/game-servers/shutdown 200"));
        }

        [Fact]
        public void RunsTheShiftForItsPlayerAndSubmitsTheResult()
        {
            using var backend = Process.Backend(out int port);
            int gamePort = Process.FreePort();
            // The Game runs with server arguments, so the server-side singletons read below belong
            // to this process.
            using var game = new Game(serverArguments: $"-port {gamePort} -health-port 0 -backend-url {Url(port)} -server-auth-token {ServerKey} -token-signing-key {SigningKey}");
            if (BetaAccess.IsExpired)
            {
                // After the beta has ended, the game asks to quit instead of serving.
                Assert.True(Application.QuitRequested);
                return;
            }

            var sessions = new BackendSessionService(Account(port, "gina", out string player), 10f);
            SessionDescriptor hotel = Call(() => sessions.CreateSessionAsync(null, 4, null)).Session;
            // The backend's connection token and session id go into the payload, so the server's
            // approval check sees a real invitation.
            using var client = Connect(gamePort, new ConnectionPayload { token = hotel.Connection.ConnectionToken, sessionId = hotel.SessionId, playerId = player, displayName = "gina" });
            Until(game, () => PlayerRegistry.Instance.Count == 1, "the admission");

            // The player's READY, as Netcode delivers the RPC from that client to the server.
            var ready = new RpcParams { Receive = new RpcReceiveParams { SenderClientId = PlayerRegistry.Instance.Players[0].ClientId } };
            // SetReadyRpc is non-public, so it is called through reflection. The call passes the
            // admitted player's client id as sender, as an RPC arriving from that client would.
            typeof(PlayerRegistry).GetMethod("SetReadyRpc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(PlayerRegistry.Instance, new object[] { true, ready });
            game.WaitUntil(() => ShiftManager.Instance.Phase.Value == ShiftPhase.Results, 340f, "the results");

            int money = HotelEconomy.Instance.Money.Value;
            string stored = backend.WaitFor("POST /v1/game-servers/session-result 200");
            // The result id is built from the session id and shift number 1. The player list at
            // the end names the one player.
            Assert.Contains($"result shift-{hotel.SessionId}-1: shift 1 money {money} ", stored);
            Assert.EndsWith("players " + player, stored);
            SessionProgressionResponse progression = Call(() => Operator(port).GetAsync<SessionProgressionResponse>($"/game-servers/sessions/{hotel.SessionId}/progression")).Value;
            // The backend's stored progression must agree with the money the server ended the
            // shift with.
            Assert.Equal((1, money), (progression.shiftNumber, progression.money));
        }

        [Fact]
        public void AdmitsPlayersByJoinTokenAndSeatRules()
        {
            int port = Process.FreePort(), health = Process.FreePort();
            using var server = Process.Server($"-port {port} -health-port {health} -token-signing-key {SigningKey} -max-players 1");
            if (!Started(server)) return;
            string first = Game.NewDataDir();

            // A token signed with another key is refused. This is the first of the two rejections
            // counted at the end.
            Assert.Contains("The server did not accept your invitation. (token rejected)", Refused(first, port, "another-signing-key"));
            using (var game = new Game(first))
            using (new Settings("", port))
            {
                game.Do("click CREATE HOTEL");
                Admitted(game);
                server.WaitFor("joined players=1 owner=True");
                // Without a backend a second CREATE HOTEL signs in as the first did; the seat is kept for the player.
                game.Do("click LEAVE", "click CREATE HOTEL");
                Admitted(game);
                server.WaitFor("reconnect=True");
            }

            // With -max-players 1 and the seat held by the first player, a newcomer gets "no seat
            // available".
            Assert.Contains("That hotel is full. (no seat available)", Refused(Game.NewDataDir(), port, SigningKey));
            string metrics = new HttpClient().GetStringAsync($"http://127.0.0.1:{health}/metrics").Result;
            // Rejected is 2: the bad token and the full hotel. Admitted is 2: the first join and
            // the reconnect. Only the second of those counts as a reconnect.
            Assert.Equal(("2", "2", "1"), (Metric(metrics, "players_rejected_total"), Metric(metrics, "players_admitted_total"), Metric(metrics, "reconnects_total")));
        }

        [Fact]
        public void JoinTokensAreSignedForOneSessionUntilTheyExpire()
        {
            // The claims expire 60 seconds from now and mark the holder as session owner.
            var claims = new ConnectionTokenClaims { SessionId = "s1", PlayerId = "p1", ExpiresAtUnix = Now(60), Nonce = "n", IsSessionOwner = true };
            string token = ConnectionToken.Issue("key", claims);

            Assert.True(ConnectionToken.TryValidate("key", token, "s1", out var read, out var error));
            Assert.Equal(("s1", "p1", true, NetworkErrorCode.None), (read.SessionId, read.PlayerId, read.IsSessionOwner, error));
            // An empty expected session id accepts a token for any session.
            Assert.True(ConnectionToken.TryValidate("key", token, "", out _, out _));
            Assert.Equal(NetworkErrorCode.InvalidToken, Validate("key", token, "s2"));
            Assert.Equal(NetworkErrorCode.InvalidToken, Validate("other-key", token, "s1"));
            string forged = ConnectionToken.Issue("key", new ConnectionTokenClaims { SessionId = "s1", PlayerId = "p2", ExpiresAtUnix = Now(60) });
            // The first part of a token issued for p2 joined to the second part of the real token
            // must not validate.
            Assert.Equal(NetworkErrorCode.InvalidToken, Validate("key", forged.Split('.')[0] + "." + token.Split('.')[1], "s1"));
            Assert.Equal(NetworkErrorCode.InvalidToken, Validate("key", "not-a-token", "s1"));
            Assert.Equal(NetworkErrorCode.InvalidToken, Validate("key", null, "s1"));
            // A token whose expiry is the current second already counts as expired.
            claims.ExpiresAtUnix = Now(0);
            Assert.Equal(NetworkErrorCode.TokenExpired, Validate("key", ConnectionToken.Issue("key", claims), "s1"));
        }

        [Fact]
        public void AdmissionRefusesWithTheReason()
        {
            var lifecycle = new ServerLifecycle();
            // The lifecycle starts in its initial state, so any payload, even a well-formed one,
            // is refused as ServerNotReady.
            var handler = Handler(lifecycle, new PlayerSlots(4, 60f), () => false, () => 0, "-session-id", "s1");
            Assert.Equal(NetworkErrorCode.ServerNotReady, handler.Evaluate(Payload("p1"), 1).Error);
            lifecycle.Set(ServerState.Ready);

            Assert.Equal((NetworkErrorCode.InvalidToken, "no payload"), Denial(handler.Evaluate(null, 1)));
            // A payload that carries a player id but no token fails on the token, not on the
            // player.
            Assert.Equal((NetworkErrorCode.InvalidToken, "token rejected"), Denial(handler.Evaluate(new ConnectionPayload { playerId = "p1" }, 1)));
            Assert.Equal((NetworkErrorCode.InvalidToken, "token has no player id"), Denial(handler.Evaluate(Payload(""), 1)));
            // The token is signed for p1 while the payload claims p2.
            var stolen = Payload("p1");
            stolen.playerId = "p2";
            Assert.Equal((NetworkErrorCode.InvalidToken, "player id does not match the token"), Denial(handler.Evaluate(stolen, 1)));
            Assert.True(handler.Evaluate(Payload("p1"), 1).Approved);

            // Once shutdown has begun, admission reports ServerNotReady again.
            lifecycle.BeginShutdown(ShutdownReason.OperatorSignal);
            Assert.Equal(NetworkErrorCode.ServerNotReady, handler.Evaluate(Payload("p2"), 2).Error);

            // With -allow-insecure-tokens, a wrong key or a missing token is still admitted. A
            // payload without a player id is refused.
            var insecure = Handler(null, new PlayerSlots(4, 60f), null, () => 0, "-allow-insecure-tokens", "-session-id", "s1");
            Assert.True(insecure.Evaluate(Payload("p1", key: "wrong"), 1).Approved);
            Assert.True(insecure.Evaluate(new ConnectionPayload { sessionId = "s1", playerId = "p2" }, 2).Approved);
            Assert.Equal(NetworkErrorCode.InvalidToken, insecure.Evaluate(new ConnectionPayload { sessionId = "s1" }, 3).Error);
        }

        [Fact]
        public void SeatRulesHoldFullReconnectJoinInProgressAndOwner()
        {
            double now = 100;
            bool running = false;
            var slots = new PlayerSlots(2, 60f);
            var lifecycle = new ServerLifecycle();
            lifecycle.Set(ServerState.Running);
            // Two seats, a 60-second reconnect window, a clock starting at 100, and
            // join-in-progress turned off.
            var handler = Handler(lifecycle, slots, () => running, () => now, "-allow-join-in-progress", "false");

            Admit(handler, "p1", 1, owner: false);
            Admit(handler, "p2", 2, owner: true);
            // The first player seated becomes owner, even though only p2's token claims ownership.
            Assert.Equal("p1", slots.OwnerPlayerId);
            // A second connection for a player already connected is refused.
            Assert.Equal(NetworkErrorCode.ConnectionRefused, handler.Evaluate(Payload("p2"), 4).Error);

            // The disconnect keeps p1's seat reserved, so the hotel still counts as full for p3.
            handler.OnClientDisconnected(1);
            Assert.Equal((1, 1), (slots.ConnectedCount, slots.ReservedCount));
            Assert.Equal(NetworkErrorCode.SessionFull, handler.Evaluate(Payload("p3"), 5).Error);
            running = true;
            // While the shift runs, p3 is refused for join-in-progress rather than for the full
            // hotel.
            Assert.Equal((NetworkErrorCode.SessionInProgress, "join in progress disabled"), Denial(handler.Evaluate(Payload("p3"), 5)));
            // At 59 seconds the window has not lapsed, so the sweep frees nothing and p1 comes
            // back as a reconnect.
            now += 59;
            Assert.Equal(0, slots.ExpireReservations(now));
            AdmissionResult back = handler.Evaluate(Payload("p1"), 6);
            Assert.True(back.Approved && back.IsReconnect);
            handler.OnClientConnected(6, "p1");

            // Back after its window lapsed but before the sweep: the seat is held again until it connects.
            handler.OnClientDisconnected(6);
            now += 60;
            Assert.True(handler.Evaluate(Payload("p1"), 8).IsReconnect);
            Assert.Equal(0, slots.ExpireReservations(now));
            handler.OnClientConnected(8, "p1");

            // This time nobody returns. After 60 seconds the sweep frees p1's seat, and ownership
            // passes to p2.
            handler.OnClientDisconnected(8);
            now += 60;
            Assert.Equal(1, slots.ExpireReservations(now));
            Assert.Equal("p2", slots.OwnerPlayerId);
            running = false;
            // p3 takes the freed seat as a new player and does not take ownership.
            Admit(handler, "p3", 7, owner: false);
            Assert.Equal("p2", slots.OwnerPlayerId);
        }

        [Fact]
        public void HealthEndpointAnswersFromTheLifecycle()
        {
            var lifecycle = new ServerLifecycle();
            int port = Process.FreePort();
            using var endpoint = new ServerHealthEndpoint(lifecycle, new ServerMetrics(), port, "127.0.0.1");
            Assert.True(endpoint.Start());
            Assert.False(endpoint.Start());

            // The initial state is not ready, so the ready probe answers 503. After Fail, the live
            // probe answers 503 too.
            Assert.StartsWith("HTTP/1.1 503 Service Unavailable", Request(port, "GET /health/ready"));
            lifecycle.Fail("broken");
            Assert.StartsWith("HTTP/1.1 503", Request(port, "GET /health/live"));
            // Paths must match exactly: a trailing slash or a query string gives 404. Other
            // methods get 405.
            Assert.StartsWith("HTTP/1.1 404 Not Found", Request(port, "GET /health/live/"));
            Assert.StartsWith("HTTP/1.1 404", Request(port, "GET /metrics?x=1"));
            Assert.StartsWith("HTTP/1.1 405 Method Not Allowed", Request(port, "POST /health/live"));
            // Port 0 makes Start return false.
            Assert.False(new ServerHealthEndpoint(lifecycle, null, 0).Start());
        }

        [Fact]
        public void LifecycleGatesFollowTheState()
        {
            var lifecycle = new ServerLifecycle();
            var moves = new List<string>();
            lifecycle.StateChanged += (from, to) => moves.Add(from + ">" + to);
            var accepts = new List<ServerState>();
            var ready = new List<ServerState>();
            // Every ServerState is set in declaration order, and the gates each one opens are
            // recorded.
            foreach (ServerState state in Enum.GetValues(typeof(ServerState)))
            {
                lifecycle.Set(state);
                if (lifecycle.AcceptsPlayers) accepts.Add(state);
                if (lifecycle.IsReady) ready.Add(state);
                Assert.Equal(state != ServerState.Failed, lifecycle.IsLive);
                Assert.Equal(state == ServerState.ShuttingDown || state == ServerState.Failed, lifecycle.IsTerminal);
            }
            Assert.Equal(new[] { ServerState.Ready, ServerState.Allocated, ServerState.LoadingSession, ServerState.Running }, accepts);
            Assert.Equal(new[] { ServerState.Ready, ServerState.Allocated, ServerState.Running }, ready);
            Assert.Equal(10, moves.Count);

            // Setting Failed here raises no StateChanged.
            lifecycle.Set(ServerState.Failed);
            Assert.Equal(10, moves.Count);
            // The two shutdown calls add one transition between them, and the later reason
            // replaces the earlier one.
            lifecycle.BeginShutdown(ShutdownReason.EmptyTimeout);
            Assert.Equal((ServerState.ShuttingDown, ShutdownReason.EmptyTimeout), (lifecycle.State, lifecycle.Reason));
            lifecycle.BeginShutdown(ShutdownReason.OperatorSignal);
            Assert.Equal((11, ShutdownReason.OperatorSignal), (moves.Count, lifecycle.Reason));
            // Fail moves to Failed and sets the reason to FatalError.
            lifecycle.Fail("broken");
            Assert.Equal((ServerState.Failed, ShutdownReason.FatalError), (lifecycle.State, lifecycle.Reason));
        }

        [Theory]
        [InlineData("-port x", "-port 'x' is not a whole number")]
        [InlineData("-allow-join-in-progress maybe", "-allow-join-in-progress 'maybe' is not true or false")]
        [InlineData("-port 0", "-port 0 is outside 1-65535")]
        [InlineData("-token-signing-key", "no -token-signing-key")]
        [InlineData("-allow-join-in-progress -max-players 1", null)]
        public void InvalidSettingsAreNamed(string arguments, string problem)
        {
            var args = new List<string>(arguments.Split(' '));
            // The signing key is added unless the case is about that key, so each case fails only
            // on its own setting.
            if (!arguments.Contains("-token-signing-key")) args.AddRange(new[] { "-token-signing-key", "key" });
            string found = ServerConfig.Load(args.ToArray()).Validate();
            // Problems are matched by prefix, so a message may go on past the part named here.
            if (problem == null) Assert.Null(found);
            else Assert.StartsWith(problem, found);
        }

        /// <summary>The backend as a dedicated server calls it, with the server key.</summary>
        private static BackendClient Operator(int port)
        {
            var client = new BackendClient(Url(port));
            client.SetServerToken(ServerKey);
            return client;
        }

        /// <summary>A player's connection as the Netcode stand-in's transport opens it: the payload, its length first.</summary>
        private static TcpClient Connect(int port, ConnectionPayload payload)
        {
            var tcp = new TcpClient("127.0.0.1", port);
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload));
            // The frame is a four-byte length from BitConverter in the machine's byte order, then
            // the UTF-8 JSON.
            tcp.GetStream().Write(BitConverter.GetBytes(bytes.Length).Concat(bytes).ToArray());
            return tcp;
        }

        private static long Now(int seconds) => DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds;

        private static NetworkErrorCode Validate(string key, string token, string session)
        {
            // Every failure must also leave the claims null. Only the error code is returned for
            // comparison.
            Assert.False(ConnectionToken.TryValidate(key, token, session, out var claims, out var error));
            Assert.Null(claims);
            return error;
        }

        /// <summary>
        /// An expires value of 0 means 60 seconds from now. The token claims match the payload
        /// fields, so a test can tamper with one field afterwards.
        /// </summary>
        private static ConnectionPayload Payload(string player, string key = "key", string session = "s1", long expires = 0, bool owner = false) => new ConnectionPayload
        {
            token = ConnectionToken.Issue(key, new ConnectionTokenClaims { SessionId = session, PlayerId = player, ExpiresAtUnix = expires != 0 ? expires : Now(60), IsSessionOwner = owner }),
            sessionId = session,
            playerId = player,
            displayName = player,
        };

        private static DedicatedServerApprovalHandler Handler(ServerLifecycle lifecycle, PlayerSlots slots, Func<bool> running, Func<double> now, params string[] settings)
        {
            // The signing key "key" is appended, matching Payload's default key, so tokens from
            // Payload validate.
            var args = new List<string>(settings) { "-token-signing-key", "key" };
            return new DedicatedServerApprovalHandler(ServerConfig.Load(args.ToArray()), lifecycle, slots, running, now);
        }

        private static (NetworkErrorCode, string) Denial(AdmissionResult result)
        {
            Assert.False(result.Approved);
            return (result.Error, result.Detail);
        }

        private static void Admit(DedicatedServerApprovalHandler handler, string player, ulong client, bool owner)
        {
            AdmissionResult result = handler.Evaluate(Payload(player, owner: owner), client);
            // The admission must be fresh, not a reconnect. The connection is then reported to the
            // handler as Netcode would report it.
            Assert.True(result.Approved && !result.IsReconnect, result.Error + " " + result.Detail);
            handler.OnClientConnected(client, player);
        }

        /// <summary>The screen after CREATE HOTEL (development sessions) was refused by the local server, the token signed with the given key.</summary>
        private static string Refused(string dataDir, int port, string key)
        {
            using var game = new Game(dataDir);
            using var settings = new Settings("", port, key);
            game.Do("click CREATE HOTEL");
            Until(game, () => GameSessionFlow.Instance.State == ClientFlowState.Failed, "the refusal");
            // The short wait lets the refusal message reach the screen.
            game.Do("wait 0.1");
            return game.Screen();
        }

        /// <summary>True once the server is Ready (or the given state); false, with the refusal logged, once the beta has ended.</summary>
        private static bool Started(Process server, string state = "Registering -> Ready")
        {
            // After the beta has ended the server logs the expiry message and exits with
            // MaxDurationReached instead of becoming Ready.
            if (BetaAccess.IsExpired)
            {
                server.WaitFor(BetaAccess.ExpiredPlayerMessage);
                server.WaitFor("exiting (MaxDurationReached)");
                return false;
            }
            server.WaitFor(state);
            return true;
        }

        private static string Metric(string metrics, string name)
        {
            foreach (string line in metrics.Split('\n'))
            {
                // The first line whose name is followed by "{" wins. Its value is the text after
                // the last space. If no line matches, the result is null.
                if (line.StartsWith("hotel_server_" + name + "{")) return line.Substring(line.LastIndexOf(' ') + 1);
            }
            return null;
        }

        private static void WaitForExit(Process process)
        {
            // Polls up to 200 times at 50 ms, about ten seconds, before asserting with the process
            // output.
            for (int i = 0; i < 200 && !process.HasExited; i++) System.Threading.Thread.Sleep(50);
            Assert.True(process.HasExited, process.Output);
        }

        private static string Request(int port, string requestLine)
        {
            using var client = new TcpClient("127.0.0.1", port);
            using NetworkStream stream = client.GetStream();
            // A minimal HTTP/1.1 request with a Host header.
            byte[] bytes = Encoding.ASCII.GetBytes(requestLine + " HTTP/1.1\r\nHost: x\r\n\r\n");
            stream.Write(bytes);
            var answer = new StringBuilder();
            var buffer = new byte[4096];
            int read;
            while ((read = stream.Read(buffer)) > 0) answer.Append(Encoding.UTF8.GetString(buffer, 0, read));
            return answer.ToString();
        }

        /// <summary>
        /// POSIX kill from libc, used to send the server process a signal.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);
    }
}
