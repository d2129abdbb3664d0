/*
 * Declares a pluggable way to set up a Netcode NetworkManager as host or client, reporting failure
 * through the error string, with start and end notifications and a local player name.
 */
using Unity.Netcode;

namespace HotelTogether.Networking
{
    public interface ISessionDriver
    {
        string Id { get; }
        string DisplayName { get; }
        bool IsAvailable { get; }
        bool RequiresManualAddress { get; }

        bool ConfigureHost(NetworkManager manager, ushort port, out string error);
        bool ConfigureClient(NetworkManager manager, string address, ushort port, out string error);
        void OnSessionStarted(bool isHost);
        void OnSessionEnded();
        string ResolveLocalPlayerName();
    }
}
