/*
 * Sets up Unity Netcode's UnityTransport for a session joined by typed address and port. The host
 * connects to loopback and listens on every local interface, while a client targets the address it
 * was given. Both paths share one helper that fills in the transport or returns a user-facing
 * error when it is absent.
 */
using HotelTogether.Core;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace HotelTogether.Networking
{
    /// <summary>
    /// Direct IP ("direct connection"): the host opens a listen socket and the other
    /// players type the host's address and port. This is the default session driver.
    /// </summary>
    public class DirectIpSessionDriver : ISessionDriver
    {
        public string Id { get { return "direct-ip"; } }
        public string DisplayName { get { return "Direct connection"; } }
        public bool IsAvailable { get { return true; } }
        public bool RequiresManualAddress { get { return true; } }

        public bool ConfigureHost(NetworkManager manager, ushort port, out string error)
        {
            return Configure(manager, "127.0.0.1", port, "0.0.0.0", out error);
        }

        public bool ConfigureClient(NetworkManager manager, string address, ushort port, out string error)
        {
            // Surrounding whitespace is trimmed, and null, empty or blank input targets this
            // machine instead.
            string target = string.IsNullOrWhiteSpace(address) ? "127.0.0.1" : address.Trim();
            return Configure(manager, target, port, "0.0.0.0", out error);
        }

        private static bool Configure(NetworkManager manager, string address, ushort port, string listenAddress, out string error)
        {
            // A null manager and a transport of another type both give null, so one check covers
            // both.
            var transport = manager != null ? manager.NetworkConfig.NetworkTransport as UnityTransport : null;
            if (transport == null)
            {
                // This message is shown to the player, and the log line below keeps the technical
                // detail.
                error = "The game's network transport is missing. Please reinstall or verify the game files.";
                GameLog.Error("[Session] UnityTransport not found on the NetworkManager.");
                return false;
            }

            transport.SetConnectionData(address, port, listenAddress);
            error = null;
            return true;
        }

        public void OnSessionStarted(bool isHost) { }
        public void OnSessionEnded() { }

        public string ResolveLocalPlayerName()
        {
            return GameSettings.ResolvePlayerName(0);
        }
    }
}
