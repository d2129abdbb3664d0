using HotelTogether.Core;
using Unity.Netcode;

namespace HotelTogether.Networking
{
    public partial class PlayerRegistry
    {
        /// <summary>
        /// Runs on the server. Like SetReadyRpc, the sender id comes from the RPC parameters, so a
        /// client can only change its own role.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void SetRoleRpc(StaffRole role, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            for (int i = 0; i < Players.Count; i++)
            {
                if (Players[i].ClientId != sender)
                {
                    continue;
                }

                PlayerInfo info = Players[i];
                info.Role = role;
                Players[i] = info;
                break;
            }
        }
    }
}
