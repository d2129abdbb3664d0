/*
 * Lazily builds and caches one BackendClient, one authentication service and one session service,
 * choosing implementations from EnvironmentConfig.Instance on first access. Later config changes
 * have no effect until Reset clears the cache. Override swaps in supplied services. Sessions can
 * depend on Authentication because the local provider reads Authentication.Identity through a
 * delegate each time it builds a session.
 */
using System;
using System.Threading.Tasks;
using HotelTogether.Config;
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Backend
{
    /// <summary>
    /// Single place that decides which authentication and session
    /// implementation the game uses:
    /// - Backend configured → real accounts + backend-allocated servers.
    /// - No backend, development build, guests enabled → local dev provider.
    /// - No backend and local sessions not allowed → the backend session
    ///   service is still used and an error is logged; nobody silently gets
    ///   a scene change pretending to be a multiplayer server.
    ///
    /// Tests and hand-wired bootstraps can call Override.
    /// </summary>
    public static class ServiceFactory
    {
        /// <summary>
        /// PlayerPrefs key that keeps the guest device id stable across launches.
        /// </summary>
        const string GuestDeviceIdKey = "ht_guest_device_id";

        static BackendClient _client;
        static IAuthenticationService _auth;
        static ISessionService _sessions;

        public static EnvironmentConfig Environment =>
            EnvironmentConfig.Instance;

        public static bool DevelopmentModeAllowed
        {
            get
            {
                var config = Environment;
                // All three conditions must hold: a loaded config, a non-production environment
                // and a development build.
                return config != null && !config.IsProduction && BuildInfo.IsDevelopmentBuild;
            }
        }

        public static bool GuestLoginAllowed
        {
            get
            {
                var config = Environment;
                return config != null && config.GuestLoginEnabled;
            }
        }

        public static BackendClient Client
        {
            get
            {
                if (_client == null)
                {
                    var config = Environment;
                    // With no config, the client gets an empty base URL and a 10-second timeout.
                    _client = new BackendClient(
                        config != null ? config.BackendUrl : string.Empty,
                        TimeSpan.FromSeconds(config != null ? config.RequestTimeoutSeconds : 10f));
                }
                return _client;
            }
        }

        public static IAuthenticationService Authentication
        {
            get
            {
                if (_auth != null)
                {
                    return _auth;
                }
                var config = Environment;
                // The development auth service requires no backend, guest login allowed and
                // development mode allowed, all at once. Any other combination builds the backend
                // service, even without a backend URL.
                if ((config == null || !config.HasBackend) &&
                    GuestLoginAllowed && DevelopmentModeAllowed)
                {
                    _auth = new DevelopmentAuthenticationService();
                }
                else
                {
                    _auth = new BackendAuthenticationService(
                        Client, ProvideGuestProof);
                }
                return _auth;
            }
        }

        public static ISessionService Sessions
        {
            get
            {
                if (_sessions != null)
                {
                    return _sessions;
                }
                var config = Environment;
                // A configured backend wins over the local provider, even in development builds.
                if (config != null && config.HasBackend)
                {
                    _sessions = new BackendSessionService(
                        Client, config.AllocationTimeoutSeconds);
                }
                else if (config != null && config.AllowLocalSessionProvider &&
                         DevelopmentModeAllowed)
                {
                    _sessions = new DevelopmentLocalSessionService(
                        config, () => Authentication.Identity);
                    GameLog.Warn("[Services] LOCAL session provider — start a dedicated server yourself.");
                }
                else
                {
                    // Still caches a session service, so callers get results instead of null, and
                    // the error log records the setup. With no config, the allocation timeout is
                    // 45 seconds.
                    _sessions = new BackendSessionService(Client,
                        config != null ? config.AllocationTimeoutSeconds : 45f);
                    GameLog.Error("[Services] No backend URL and local sessions are not allowed.");
                }
                return _sessions;
            }
        }

        static Task<(string kind, string proof)> ProvideGuestProof()
        {
            if (!GuestLoginAllowed)
            {
                // When guests are disabled, the proof kind is steam with an empty proof string.
                return Task.FromResult(("steam", string.Empty));
            }
            string deviceId = PlayerPrefs.GetString(GuestDeviceIdKey, string.Empty);
            if (string.IsNullOrEmpty(deviceId))
            {
                // The hex GUID is 32 characters, so the 20-character cut keeps "gdev-" plus 15 hex
                // digits.
                deviceId = ("gdev-" + Guid.NewGuid().ToString("N")).Substring(0, 20);
                PlayerPrefs.SetString(GuestDeviceIdKey, deviceId);
                PlayerPrefs.Save();
            }
            string displayName = GameSettings.ResolvePlayerName(0) ?? "Player";
            // The pipe is removed because it separates the device id from the name in the proof.
            // The name is then trimmed and capped at 24 characters, so "A|B " becomes "AB".
            displayName = displayName.Replace("|", string.Empty).Trim();
            if (displayName.Length > 24)
            {
                displayName = displayName.Substring(0, 24);
            }
            return Task.FromResult(
                ("guest", deviceId + "|" + displayName));
        }

        /// <summary>Injects services — used by tests and custom startup.</summary>
        public static void Override(
            IAuthenticationService authentication,
            ISessionService sessions,
            BackendClient client = null)
        {
            // A null argument clears that cached service, so the next access rebuilds it. The
            // client is replaced only when a new one is given, and the old client is not disposed
            // here.
            _auth = authentication;
            _sessions = sessions;
            if (client != null)
            {
                _client = client;
            }
        }

        /// <summary>Drops cached instances so the next access rebuilds them.</summary>
        public static void Reset()
        {
            // The cached services may reference the old client, so they are dropped along with it.
            _client?.Dispose();
            _client = null;
            _auth = null;
            _sessions = null;
        }
    }
}
