// Stand-in of the game's backend web service: sessions with join codes, the dedicated servers that register
// themselves (leases kept by heartbeats), allocation of a free server to a session, join tokens minted in the
// game's ConnectionToken format, and shift results with the progression read back from them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Backend
{
    public class Sessions
    {
        private class Server
        {
            public string InstanceId, AllocationId, Host, Region, State, SessionId;
            public int Port, MaxPlayers, PlayerCount;
            public DateTime LeaseUntil;
        }

        private class Session
        {
            public string Id, JoinCode, State, Region, OwnerId, ServerId, ErrorCode; // State: allocating, ready, running, ended, failed
            public int MaxPlayers;
            public DateTime LastAskedAt;
            public readonly List<string> Members = new List<string>();
        }

        private const int LeaseSeconds = 60;
        private const int JoinTokenMinutes = 10;
        // The client asks every 0.25-5 s while it waits; a waiting session nobody has asked about for longer has
        // been given up (the client's allocation timeout) and must not take the next server that registers.
        private const int AbandonedSeconds = 10;
        private const string JoinCodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private readonly string signingKey;
        private readonly Dictionary<string, Server> servers = new Dictionary<string, Server>();
        // In creation order, so waiting sessions get servers first come, first served.
        private readonly List<Session> sessions = new List<Session>();
        private readonly Dictionary<string, string> sessionByIdempotencyKey = new Dictionary<string, string>();
        private readonly Dictionary<string, SessionResultRequest> results = new Dictionary<string, SessionResultRequest>();
        private readonly Dictionary<string, SessionResultRequest> lastResult = new Dictionary<string, SessionResultRequest>();

        public Sessions(string signingKey)
        {
            this.signingKey = signingKey;
        }

        // ---- player calls (Bearer) ------------------------------------------------

        public SessionResponse Create(string playerId, CreateSessionRequest request, string idempotencyKey)
        {
            Sweep();
            string key = playerId + "|" + (string.IsNullOrEmpty(idempotencyKey) ? request.idempotencyKey : idempotencyKey);
            if (sessionByIdempotencyKey.TryGetValue(key, out string existing))
            {
                Program.Note = $"same Idempotency-Key: session {existing}";
                return View(Find(existing), playerId);
            }

            CheckProtocol(request.protocolVersion);
            if (request.maxPlayers < 1 || request.maxPlayers > 8) throw new ApiException(400, "unknown", "maxPlayers must be 1 to 8.");

            var session = new Session
            {
                Id = "ses" + Program.RandomHex(6),
                JoinCode = NewJoinCode(),
                State = "allocating",
                Region = string.IsNullOrWhiteSpace(request.region) ? "auto" : request.region.Trim(),
                MaxPlayers = request.maxPlayers,
                OwnerId = playerId,
            };
            session.Members.Add(playerId);
            sessions.Add(session);
            if (!key.EndsWith("|")) sessionByIdempotencyKey[key] = session.Id;

            Allocate();
            Program.Note = $"session {session.Id} code {session.JoinCode} {session.State}" +
                           (session.ServerId != null ? $" on {session.ServerId}" : " (waiting for a free server)");
            return View(session, playerId);
        }

        public SessionResponse Join(string playerId, JoinSessionRequest request)
        {
            Sweep();
            CheckProtocol(request.protocolVersion);
            string code = (request.joinCode ?? string.Empty).Trim();
            Session session = (string.IsNullOrEmpty(request.sessionId) ? null : sessions.FirstOrDefault(s => s.Id == request.sessionId.Trim()))
                              ?? sessions.FirstOrDefault(s => code.Length > 0 && string.Equals(s.JoinCode, code, StringComparison.OrdinalIgnoreCase))
                              ?? throw new ApiException(404, "session_not_found", $"No hotel with the code '{(code.Length > 0 ? code : request.sessionId)}'.");
            if (session.State == "ended" || session.State == "failed") throw new ApiException(410, "session_ended", "That hotel has closed.");

            if (!session.Members.Contains(playerId))
            {
                if (session.Members.Count >= session.MaxPlayers)
                {
                    throw new ApiException(409, "session_full", $"That hotel is full ({session.Members.Count}/{session.MaxPlayers}).");
                }

                session.Members.Add(playerId);
            }

            Program.Note = $"{playerId} in session {session.Id} ({session.Members.Count}/{session.MaxPlayers}, {session.State})";
            return View(session, playerId);
        }

        public SessionResponse Get(string playerId, string sessionId)
        {
            Sweep();
            Session session = Find(sessionId);
            if (!session.Members.Contains(playerId)) throw new ApiException(403, "not_invited", "You have not joined that hotel.");

            return View(session, playerId);
        }

        public EmptyResponse Leave(string playerId, string sessionId)
        {
            Session session = Find(sessionId);
            session.Members.Remove(playerId);
            // A session nobody waits for any more, and whose server has not started it, is over; its server is free again.
            if (session.Members.Count == 0 && (session.State == "allocating" || session.State == "ready"))
            {
                session.State = "ended";
                if (servers.TryGetValue(session.ServerId ?? string.Empty, out Server server) && server.SessionId == session.Id) server.SessionId = null;
            }

            Program.Note = $"{playerId} left session {session.Id} ({session.Members.Count} left, {session.State})";
            return new EmptyResponse();
        }

        // ---- game-server calls (ServerKey) ----------------------------------------

        public GameServerRegistrationResponse Register(GameServerRegistrationRequest request)
        {
            Sweep();
            CheckProtocol(request.protocolVersion);
            if (string.IsNullOrEmpty(request.serverInstanceId) || string.IsNullOrEmpty(request.host) || request.port < 1 || request.port > 65535)
            {
                throw new ApiException(400, "unknown", "serverInstanceId, host and a port of 1-65535 are required.");
            }

            if (!servers.TryGetValue(request.serverInstanceId, out Server server))
            {
                server = new Server { InstanceId = request.serverInstanceId, AllocationId = "alc-" + Program.RandomHex(6) };
                servers[server.InstanceId] = server;
            }

            server.Host = request.host;
            server.Port = request.port;
            server.Region = string.IsNullOrWhiteSpace(request.region) ? "local" : request.region.Trim();
            server.MaxPlayers = request.maxPlayers > 0 ? request.maxPlayers : 4;
            server.State = "Ready";
            server.LeaseUntil = DateTime.UtcNow.AddSeconds(LeaseSeconds);
            // A server started for a given session serves that one: a waiting session of ours, or one we do not know.
            if (!string.IsNullOrEmpty(request.sessionId) && server.SessionId == null)
            {
                Session wanted = sessions.FirstOrDefault(s => s.Id == request.sessionId);
                if (wanted != null && wanted.State == "allocating") Assign(wanted, server);
                else server.SessionId = request.sessionId;
            }

            Allocate();
            Program.Note = $"server {server.InstanceId} at {server.Host}:{server.Port} region {server.Region} max {server.MaxPlayers}" +
                           (server.SessionId != null ? $", session {server.SessionId}" : ", free");
            return new GameServerRegistrationResponse { allocationId = server.AllocationId, sessionId = server.SessionId, leaseSeconds = LeaseSeconds };
        }

        public EmptyResponse Heartbeat(HeartbeatRequest request)
        {
            Sweep();
            if (!servers.TryGetValue(request.serverInstanceId ?? string.Empty, out Server server))
            {
                throw new ApiException(404, "server_unavailable", $"Server '{request.serverInstanceId}' is not registered (or its lease lapsed); register again.");
            }

            server.LeaseUntil = DateTime.UtcNow.AddSeconds(LeaseSeconds);
            server.State = request.state;
            server.PlayerCount = request.playerCount;
            Program.Note = $"{server.InstanceId} {server.State} players {server.PlayerCount}";
            return new EmptyResponse();
        }

        public EmptyResponse Started(SessionLifecycleRequest request)
        {
            Session session = Find(request.sessionId);
            if (session.State == "ended" || session.State == "failed") throw new ApiException(410, "session_ended", $"Session {session.Id} is already {session.State}.");

            session.State = "running";
            if (servers.TryGetValue(request.serverInstanceId ?? string.Empty, out Server server))
            {
                session.ServerId = server.InstanceId;
                server.SessionId = session.Id;
            }

            Program.Note = $"session {session.Id} running on {request.serverInstanceId}";
            return new EmptyResponse();
        }

        public EmptyResponse Ended(SessionLifecycleRequest request)
        {
            Session session = Find(request.sessionId);
            session.State = "ended";
            if (servers.TryGetValue(request.serverInstanceId ?? string.Empty, out Server server) && server.SessionId == session.Id)
            {
                server.SessionId = null;
                server.State = "EndingSession";
            }

            Program.Note = $"session {session.Id} ended ({request.reason})";
            return new EmptyResponse();
        }

        public EmptyResponse Result(SessionResultRequest request)
        {
            if (string.IsNullOrEmpty(request.sessionId) || string.IsNullOrEmpty(request.resultId))
            {
                throw new ApiException(400, "unknown", "sessionId and resultId are required.");
            }

            if (results.ContainsKey(request.resultId))
            {
                Program.Note = $"result {request.resultId} already stored";
                return new EmptyResponse();
            }

            results[request.resultId] = request;
            lastResult[request.sessionId] = request;
            Program.Note = $"result {request.resultId}: shift {request.shiftNumber} money {request.money} reputation {request.reputation:0.#} " +
                           $"upgrades {request.upgradeMask} served {request.guestsServed} lost {request.guestsLost} revenue {request.revenue} " +
                           $"tips {request.tips} penalties {request.penalties} players {string.Join(',', request.playerIds ?? Array.Empty<string>())}";
            return new EmptyResponse();
        }

        public SessionProgressionResponse Progression(string sessionId)
        {
            if (!lastResult.TryGetValue(sessionId, out SessionResultRequest last))
            {
                throw new ApiException(404, "session_not_found", $"No results for session '{sessionId}' yet.");
            }

            Program.Note = $"shift {last.shiftNumber} money {last.money}";
            return new SessionProgressionResponse { shiftNumber = last.shiftNumber, money = last.money, reputation = last.reputation, upgradeMask = last.upgradeMask };
        }

        public EmptyResponse Shutdown(SessionLifecycleRequest request)
        {
            if (servers.Remove(request.serverInstanceId ?? string.Empty, out Server server)) Release(server);

            Program.Note = $"server {request.serverInstanceId} gone ({request.reason})";
            return new EmptyResponse();
        }

        // ---- allocation ------------------------------------------------------------

        /// <summary>Fails the waiting sessions nobody waits for any more and drops the servers whose lease lapsed.</summary>
        private void Sweep()
        {
            foreach (Session session in sessions.Where(s => s.State == "allocating" && s.LastAskedAt.AddSeconds(AbandonedSeconds) < DateTime.UtcNow))
            {
                session.State = "failed";
                session.ErrorCode = "allocation_timeout";
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} session {session.Id} failed: still waiting for a server, and nobody asked for it for {AbandonedSeconds}s");
            }

            foreach (Server server in servers.Values.Where(s => s.LeaseUntil < DateTime.UtcNow).ToList())
            {
                servers.Remove(server.InstanceId);
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} server {server.InstanceId} dropped: no heartbeat for {LeaseSeconds}s");
                Release(server);
            }
        }

        /// <summary>
        /// A server has gone: a session it had not started waits for another one; a session it was running has failed.
        /// </summary>
        private void Release(Server server)
        {
            Session session = sessions.FirstOrDefault(s => s.ServerId == server.InstanceId && (s.State == "ready" || s.State == "running"));
            if (session?.State == "ready")
            {
                session.State = "allocating";
                session.ServerId = null;
                Allocate();
            }
            else if (session != null)
            {
                session.State = "failed";
                session.ErrorCode = "server_unavailable";
            }
        }

        /// <summary>Gives each waiting session a free server: one in its region if it asked for one, else any.</summary>
        private void Allocate()
        {
            foreach (Session session in sessions.Where(s => s.State == "allocating"))
            {
                List<Server> free = servers.Values.Where(s => s.SessionId == null && s.State == "Ready").ToList();
                Server server = free.FirstOrDefault(s => string.Equals(s.Region, session.Region, StringComparison.OrdinalIgnoreCase)) ?? free.FirstOrDefault();
                if (server == null) return;

                Assign(session, server);
            }
        }

        private void Assign(Session session, Server server)
        {
            session.ServerId = server.InstanceId;
            session.State = "ready";
            session.Region = server.Region;
            session.MaxPlayers = Math.Min(session.MaxPlayers, server.MaxPlayers);
            server.SessionId = session.Id;
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} session {session.Id} (code {session.JoinCode}) allocated to {server.InstanceId} at {server.Host}:{server.Port}");
        }

        /// <summary>The session as the player sees it; once it has a server, with a join token minted for that player.</summary>
        private SessionResponse View(Session session, string playerId)
        {
            session.LastAskedAt = DateTime.UtcNow;
            var response = new SessionResponse
            {
                sessionId = session.Id,
                joinCode = session.JoinCode,
                state = session.State,
                region = session.Region,
                maxPlayers = session.MaxPlayers,
                playerCount = session.Members.Count,
                ownerPlayerId = session.OwnerId,
                protocolVersion = 1,
                errorCode = session.ErrorCode,
            };
            if ((session.State == "ready" || session.State == "running") && servers.TryGetValue(session.ServerId ?? string.Empty, out Server server))
            {
                var claims = new ConnectionTokenClaims
                {
                    SessionId = session.Id,
                    PlayerId = playerId,
                    ExpiresAtUnix = DateTimeOffset.UtcNow.AddMinutes(JoinTokenMinutes).ToUnixTimeSeconds(),
                    Nonce = Program.RandomHex(4),
                    IsSessionOwner = playerId == session.OwnerId,
                };
                response.connection = new ConnectionInfoDto
                {
                    host = server.Host,
                    port = server.Port,
                    connectionToken = MintToken(claims),
                    expiresAt = DateTimeOffset.FromUnixTimeSeconds(claims.ExpiresAtUnix).UtcDateTime.ToString("o"),
                    serverInstanceId = server.InstanceId,
                };
            }

            return response;
        }

        /// <summary>
        /// The game's join-token format (ConnectionToken.Issue): URL-safe base64 of the claims' JSON, '.', URL-safe
        /// base64 of the HMAC-SHA256 of that first part's text keyed with the shared signing key; no padding.
        /// </summary>
        private string MintToken(ConnectionTokenClaims claims)
        {
            string body = Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims, Program.Json));
            return body + "." + Base64Url(HMACSHA256.HashData(Encoding.UTF8.GetBytes(signingKey), Encoding.UTF8.GetBytes(body)));
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private Session Find(string sessionId)
        {
            return sessions.FirstOrDefault(s => s.Id == sessionId)
                   ?? throw new ApiException(404, "session_not_found", $"No session '{sessionId}'.");
        }

        private string NewJoinCode()
        {
            string code;
            do
            {
                code = new string(Enumerable.Range(0, 6).Select(_ => JoinCodeLetters[RandomNumberGenerator.GetInt32(JoinCodeLetters.Length)]).ToArray());
            }
            while (sessions.Any(s => s.JoinCode == code));
            return code;
        }

        private static void CheckProtocol(int version)
        {
            if (version != 1) throw new ApiException(426, "version_mismatch", $"Protocol version {version} is not served; this service speaks 1.");
        }
    }
}
