/*
 * Sends JSON requests to the session backend and turns HTTP errors and network failures into an
 * ApiResult instead of an exception. Every public call funnels into SendAsync. SendAsync builds
 * the URL from the base address and the version prefix, attaches the current authorization and an
 * optional idempotency key, and loops until it has a parsed body, a final error or no retries
 * left. Authorization is one mutable slot shared by all calls: the player and server setters
 * overwrite each other, and ClearAuthorization empties it. The DTOs below are the request and
 * reply bodies, serialized with Unity's JsonUtility through their public fields.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HotelTogether.Core;
using HotelTogether.Networking;
using UnityEngine;

namespace HotelTogether.Backend
{
    /// <summary>
    /// HTTP client for the session backend. Handles bounded retries with
    /// exponential backoff, wire-error mapping and optional bearer or
    /// server-key authorization.
    /// </summary>
    public class BackendClient : IDisposable
    {
        /// <summary>
        /// Inserted between the base URL and every path, so a path such as "/auth/login" is sent to
        /// the base URL followed by "/v1/auth/login".
        /// </summary>
        public const string ApiPrefix = "/v1";
        private readonly HttpClient _http;
        private readonly string _baseUrl;
        /// <summary>
        /// Sent with every request while non-empty. _authorizationScheme decides whether it goes
        /// out as Bearer or ServerKey.
        /// </summary>
        private string _authorization;
        private string _authorizationScheme = "Bearer";

        public BackendClient(string baseUrl, TimeSpan? timeout = null)
        {
            // Trailing slashes are removed so the join with ApiPrefix has a single slash. A null
            // URL becomes empty, which makes every request fail with BackendUnavailable before any
            // network call.
            _baseUrl = (baseUrl ?? string.Empty).TrimEnd('/');
            // The timeout applies to each attempt separately, so a retried call can take several
            // times this long in total.
            _http = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(10) };
            _http.DefaultRequestHeaders.Add("Accept", "application/json");
            _http.DefaultRequestHeaders.Add(
                "User-Agent",
                $"HotelTogether/{Application.version} ({GameRuntime.Role})");
        }

        public string BaseUrl => _baseUrl;
        public bool HasAuthorization => !string.IsNullOrEmpty(_authorization);

        public void SetPlayerToken(string token)
        {
            _authorization = token;
            _authorizationScheme = "Bearer";
        }

        public void SetServerToken(string token)
        {
            _authorization = token;
            _authorizationScheme = "ServerKey";
        }

        /// <summary>
        /// Only the token is cleared. The scheme keeps its last value until a setter runs again,
        /// and with no token no header is sent.
        /// </summary>
        public void ClearAuthorization()
        {
            _authorization = null;
        }

        public Task<ApiResult<TResponse>> GetAsync<TResponse>(string path, CancellationToken cancellation = default)
            where TResponse : class
        {
            // GETs get two retries, so up to three attempts.
            return SendAsync<TResponse>(HttpMethod.Get, path, null, null, retries: 2, cancellation);
        }

        public Task<ApiResult<TResponse>> PostAsync<TResponse>(string path, object body, CancellationToken cancellation = default)
            where TResponse : class
        {
            // Plain POSTs get a single attempt, since retries is 0. Callers that want retries use
            // PostIdempotentAsync.
            return SendAsync<TResponse>(HttpMethod.Post, path, body, null, retries: 0, cancellation);
        }

        public Task<ApiResult<TResponse>> PostIdempotentAsync<TResponse>(
            string path,
            object body,
            string idempotencyKey,
            int retries = 2,
            CancellationToken cancellation = default)
            where TResponse : class
        {
            // An empty or null key sends no Idempotency-Key header, but the request is still
            // retried.
            return SendAsync<TResponse>(HttpMethod.Post, path, body, idempotencyKey, retries, cancellation);
        }

        private async Task<ApiResult<TResponse>> SendAsync<TResponse>(
            HttpMethod method,
            string path,
            object body,
            string idempotencyKey,
            int retries,
            CancellationToken cancellation)
            where TResponse : class
        {
            if (string.IsNullOrEmpty(_baseUrl))
            {
                return ApiResult<TResponse>.Fail(NetworkErrorCode.BackendUnavailable, "No backend URL configured.");
            }

            // attempt counts from 1, and a retry happens only while attempt is at most retries, so
            // retries = 2 allows attempts 1, 2 and 3.
            string url = _baseUrl + ApiPrefix + path;
            int attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    // A fresh request message is built on every pass, because HttpClient will not
                    // send the same HttpRequestMessage twice.
                    using var request = new HttpRequestMessage(method, url);
                    if (body != null)
                    {
                        // The body is serialized again on each attempt. JsonUtility writes only
                        // serializable fields, such as the public fields of the DTOs below.
                        request.Content = new StringContent(JsonUtility.ToJson(body), Encoding.UTF8, "application/json");
                    }

                    if (!string.IsNullOrEmpty(_authorization))
                    {
                        // TryAddWithoutValidation lets the custom ServerKey scheme through without
                        // header parsing. The header is rebuilt on each attempt, so a token change
                        // between retries is picked up.
                        request.Headers.TryAddWithoutValidation("Authorization", _authorizationScheme + " " + _authorization);
                    }

                    if (!string.IsNullOrEmpty(idempotencyKey))
                    {
                        request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
                    }

                    using HttpResponseMessage response = await _http.SendAsync(request, cancellation).ConfigureAwait(true);
                    string payload = response.Content != null
                        ? await response.Content.ReadAsStringAsync().ConfigureAwait(true)
                        : string.Empty;

                    if (response.IsSuccessStatusCode)
                    {
                        // EmptyResponse skips parsing entirely, so a success with an empty or
                        // non-JSON body still counts as Ok.
                        if (typeof(TResponse) == typeof(EmptyResponse))
                        {
                            return ApiResult<TResponse>.Ok(new EmptyResponse() as TResponse);
                        }

                        TResponse parsed;
                        try
                        {
                            parsed = JsonUtility.FromJson<TResponse>(payload);
                        }
                        catch (Exception exception)
                        {
                            // Parse errors become Unknown with the exception message and are not
                            // retried, even when retries remain.
                            return ApiResult<TResponse>.Fail(NetworkErrorCode.Unknown, "Malformed response: " + exception.Message);
                        }

                        return parsed == null
                            ? ApiResult<TResponse>.Fail(NetworkErrorCode.Unknown, "Empty response body.")
                            : ApiResult<TResponse>.Ok(parsed);
                    }

                    // The error code comes from the body when it names a known wire code. detail
                    // is only ever filled from a body message.
                    NetworkErrorCode mapped = MapStatus(response.StatusCode, payload, out string detail);
                    // Only 5xx and 429 are retried. For example, a 503 on attempt 1 with retries 2
                    // waits 250 ms and tries again, and a third 503 returns ServerUnavailable. A
                    // 401 or 404 returns at once.
                    bool retryable = (int)response.StatusCode >= 500 || (int)response.StatusCode == 429;
                    if (retryable && attempt <= retries)
                    {
                        await DelayForAttempt(attempt, cancellation).ConfigureAwait(true);
                        continue;
                    }

                    return ApiResult<TResponse>.Fail(mapped, detail);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    return ApiResult<TResponse>.Fail(NetworkErrorCode.Cancelled, "Request cancelled.");
                }
                catch (Exception exception)
                {
                    // Network exceptions use the same attempt budget as retryable statuses and
                    // report the exception message under BackendUnavailable.
                    if (attempt > retries)
                    {
                        return ApiResult<TResponse>.Fail(NetworkErrorCode.BackendUnavailable, exception.Message);
                    }

                    await DelayForAttempt(attempt, cancellation).ConfigureAwait(true);
                }
            }
        }

        private static async Task DelayForAttempt(int attempt, CancellationToken cancellation)
        {
            // Capped exponential backoff.
            int milliseconds = Mathf.Clamp((int)(250 * Mathf.Pow(2f, attempt - 1)), 250, 2000);
            await Task.Delay(milliseconds, cancellation).ConfigureAwait(true);
        }

        /// <summary>
        /// Prefers a known wire code from an ApiErrorResponse body. A body that fails to parse, has
        /// no code or names an unknown code falls back to the status table.
        /// </summary>
        private static NetworkErrorCode MapStatus(HttpStatusCode status, string payload, out string detail)
        {
            detail = null;
            ApiErrorResponse error = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    error = JsonUtility.FromJson<ApiErrorResponse>(payload);
                }
            }
            catch
            {
                error = null;
            }

            if (error != null && !string.IsNullOrEmpty(error.code))
            {
                // detail is kept from the body even when its code is unknown and the status table
                // decides the error.
                detail = error.message;
                NetworkErrorCode wire = NetworkErrors.FromWireCode(error.code);
                if (wire != NetworkErrorCode.Unknown)
                {
                    return wire;
                }
            }

            // For example, a 409 with no usable body maps to SessionFull, a 502 goes through the
            // default branch to BackendUnavailable, and a 418 maps to Unknown.
            switch ((int)status)
            {
                case 400:
                    return NetworkErrorCode.Unknown;
                case 401:
                case 403:
                    return NetworkErrorCode.AuthFailed;
                case 404:
                    return NetworkErrorCode.SessionNotFound;
                case 409:
                    return NetworkErrorCode.SessionFull;
                case 410:
                    return NetworkErrorCode.SessionEnded;
                case 408:
                    return NetworkErrorCode.ConnectionTimeout;
                case 426:
                    return NetworkErrorCode.VersionMismatch;
                case 503:
                    return NetworkErrorCode.ServerUnavailable;
                default:
                    return (int)status >= 500 ? NetworkErrorCode.BackendUnavailable : NetworkErrorCode.Unknown;
            }
        }

        public void Dispose()
        {
            // The HttpClient is owned by this instance and is released here, so the client cannot
            // send after Dispose.
            _http?.Dispose();
        }
    }

    // ---- wire DTOs (Unity JsonUtility serializable, public fields) --------

    [Serializable]
    public class EmptyResponse
    {
    }

    /// <summary>
    /// Body of the guest sign-in posted to /auth. It is filled with the provider and proof from the
    /// guest proof provider.
    /// </summary>
    [Serializable]
    public class AuthRequest
    {
        public string provider;
        public string proof;
        public string displayName;
        public int protocolVersion;
        public string buildVersion;
    }

    [Serializable]
    public class RegisterRequest
    {
        public string username;
        public string email;
        public string password;
        public string displayName;
        public int protocolVersion;
        public string buildVersion;
    }

    [Serializable]
    public class LoginRequest
    {
        public string usernameOrEmail;
        public string password;
        public int protocolVersion;
        public string buildVersion;
    }

    /// <summary>
    /// The same reply shape serves all auth endpoints. expiresAt stays a string until
    /// ParseTimestamp reads it, and an empty username makes ApplyAuthResult mark the identity as a
    /// guest.
    /// </summary>
    [Serializable]
    public class AuthResponse
    {
        public string playerId;
        public string displayName;
        public string accessToken;
        public string expiresAt;
        public string username;
    }

    /// <summary>
    /// Carries its own idempotencyKey field in the body, separate from the Idempotency-Key header
    /// that PostIdempotentAsync can add.
    /// </summary>
    [Serializable]
    public class CreateSessionRequest
    {
        public string region;
        public int maxPlayers;
        public int protocolVersion;
        public string buildVersion;
        public string buildChannel;
        public string idempotencyKey;
    }

    [Serializable]
    public class JoinSessionRequest
    {
        public string sessionId;
        public string joinCode;
        public int protocolVersion;
        public string buildVersion;
        public string buildChannel;
    }

    [Serializable]
    public class SessionResponse
    {
        public string sessionId;
        public string joinCode;
        public string state;
        public string region;
        public int maxPlayers;
        public int playerCount;
        public string ownerPlayerId;
        public int protocolVersion;
        public ConnectionInfoDto connection;
        public string errorCode;
    }

    [Serializable]
    public class ConnectionInfoDto
    {
        public string host;
        public int port;
        public string connectionToken;
        public string expiresAt;
        public string serverInstanceId;
    }

    [Serializable]
    public class RegionsResponse
    {
        public string[] regions;
        public string defaultRegion;
    }

    [Serializable]
    public class GameServerRegistrationRequest
    {
        public string serverInstanceId;
        public string sessionId;
        public string region;
        public string buildId;
        public int protocolVersion;
        public string host;
        public int port;
        public int maxPlayers;
    }

    [Serializable]
    public class GameServerRegistrationResponse
    {
        public string allocationId;
        public string sessionId;
        public int leaseSeconds;
    }

    [Serializable]
    public class HeartbeatRequest
    {
        public string serverInstanceId;
        public string sessionId;
        public string state;
        public int playerCount;
        public int maxPlayers;
        public string region;
        public string buildId;
        public int uptimeSeconds;
        public string timestamp;
    }

    [Serializable]
    public class SessionLifecycleRequest
    {
        public string serverInstanceId;
        public string sessionId;
        public string timestamp;
        public string reason;
    }

    [Serializable]
    public class SessionResultRequest
    {
        public string serverInstanceId;
        public string sessionId;
        public string resultId;
        public int shiftNumber;
        public int money;
        public float reputation;
        public int upgradeMask;
        public int guestsServed;
        public int guestsLost;
        public int revenue;
        public int tips;
        public int penalties;
        public string[] playerIds;
        public string completedAt;
    }

    [Serializable]
    public class SessionProgressionResponse
    {
        public int shiftNumber;
        public int money;
        public float reputation;
        public int upgradeMask;
    }

    [Serializable]
    public class ApiErrorResponse
    {
        public string code;
        public string message;
        public string requestId;
    }
}
