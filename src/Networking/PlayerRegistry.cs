/*
 * Keeps the server's list of connected players and replicates it to every client through a
 * NetworkList, along with a replicated session-owner id. On the server, the connect and disconnect
 * callbacks add and remove entries. Each add trims the join name, picks a free color and decides
 * ownership. Each change then runs owner reconciliation, which writes OwnerClientId and every
 * entry's IsSessionOwner flag together in ServerSetOwner. RequestSetReady and RequestSetRole send
 * RPCs to the server, and readers such as AllReady and CanControlSession work on whatever copy of
 * the list is local.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using HotelTogether.Core;
using HotelTogether.Server;
using HotelTogether.Shift;

namespace HotelTogether.Networking
{
    public partial class PlayerRegistry : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnNetworkSpawn on every peer. OnDestroy clears it only while it still points at
        /// this object, so destroying an older registry never nulls a newer one.
        /// </summary>
        public static PlayerRegistry Instance { get; private set; }
        /// <summary>
        /// GetColor wraps any stored index into these entries, for example index 5 maps to 1 and -3
        /// maps to 3.
        /// </summary>
        public static readonly Color[] PlayerColors = new Color[]
        {
            new Color(0.28f, 0.58f, 0.95f),
            new Color(0.95f, 0.48f, 0.25f),
            new Color(0.35f, 0.82f, 0.42f),
            new Color(0.85f, 0.75f, 0.25f)
        };

        /// <summary>
        /// Null until Awake runs, which is why Count, TryGet and the other readers check for null.
        /// </summary>
        public NetworkList<PlayerInfo> Players { get; private set; }
        /// <summary>
        /// ulong.MaxValue means no owner. Only the server writes this value, and every peer can
        /// read it.
        /// </summary>
        public readonly NetworkVariable<ulong> OwnerClientId = new NetworkVariable<ulong>(
            ulong.MaxValue,
            NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        private void Awake()
        {
            Players = new NetworkList<PlayerInfo>();
        }

        public override void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }

            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            Instance = this;

            // Clients only need Instance, because the list and the owner id reach them by
            // replication.
            if (!IsServer)
            {
                return;
            }

            // Both handlers are removed again in OnNetworkDespawn.
            NetworkManager.OnClientConnectedCallback += ServerAddPlayer;
            NetworkManager.OnClientDisconnectCallback += ServerRemovePlayer;

            // Each session starts from an empty list, not the last session's players. Clients that
            // connected before this object spawned never raise the connect callback, so they are
            // added here. ServerAddPlayer skips ids that are already listed.
            Players.Clear();
            foreach (ulong clientId in NetworkManager.ConnectedClientsIds)
            {
                ServerAddPlayer(clientId);
            }

            // Runs after seeding so that the owner id and the per-entry flags agree before the
            // first summary is logged.
            ServerEnsureOwner();
            ServerLogJoinSummary("spawned");
        }

        private void ServerLogJoinSummary(string reason)
        {
            // The owner is printed as "-" while no owner is set.
            ServerLog.Event(
                "lobby",
                $"{reason}: players={Count} owner={(OwnerClientId.Value == ulong.MaxValue ? "-" : OwnerClientId.Value.ToString())}",
                null);
        }

        public override void OnNetworkDespawn()
        {
            // NetworkManager may already be gone during shutdown, and in that case there is
            // nothing to unsubscribe from.
            if (!IsServer || NetworkManager == null)
            {
                return;
            }

            NetworkManager.OnClientConnectedCallback -= ServerAddPlayer;
            NetworkManager.OnClientDisconnectCallback -= ServerRemovePlayer;
        }

        public int Count => Players == null ? 0 : Players.Count;

        /// <summary>
        /// Keeps the count in the range 1 to 4, so an empty list scales as 1 player and 6 players
        /// scale as 4.
        /// </summary>
        public int ScalingPlayerCount => Mathf.Clamp(Count, 1, 4);

        public bool AllReady
        {
            get
            {
                // An empty list counts as not ready, so nobody can start with no players present.
                if (Players == null || Players.Count == 0)
                {
                    return false;
                }

                for (int i = 0; i < Players.Count; i++)
                {
                    if (!Players[i].Ready)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Linear search that returns the first entry matching the id. When nothing matches, info
        /// is default and the result is false.
        /// </summary>
        public bool TryGet(ulong clientId, out PlayerInfo info)
        {
            if (Players != null)
            {
                for (int i = 0; i < Players.Count; i++)
                {
                    if (Players[i].ClientId == clientId)
                    {
                        info = Players[i];
                        return true;
                    }
                }
            }

            info = default;
            return false;
        }

        public string GetName(ulong clientId)
        {
            if (!TryGet(clientId, out PlayerInfo info))
            {
                // Fallback for unlisted ids, counting from one: client 0 shows as "Player 1", the
                // same form ServerAddPlayer uses when there is no SessionManager.
                return $"Player {clientId + 1}";
            }

            return info.Name.ToString();
        }

        public static Color GetColor(int colorIndex)
        {
            return PlayerColors[Mathf.Abs(colorIndex) % PlayerColors.Length];
        }

        public int GetColorIndex(ulong clientId)
        {
            // Unknown clients get color index 0.
            return TryGet(clientId, out PlayerInfo info) ? info.ColorIndex : 0;
        }

        /// <summary>
        /// An unlisted requester is refused. A sole listed player always has control, and otherwise
        /// either the replicated owner id or the requester's own IsSessionOwner flag is enough.
        /// </summary>
        public bool CanControlSession(ulong clientId)
        {
            if (Players == null || Players.Count == 0 || !TryGet(clientId, out PlayerInfo requester))
            {
                return false;
            }

            if (Players.Count == 1)
            {
                return true;
            }

            if (OwnerClientId.Value != ulong.MaxValue && OwnerClientId.Value == clientId)
            {
                return true;
            }

            if (TryGet(clientId, out PlayerInfo slotOwner) && slotOwner.IsSessionOwner)
            {
                return true;
            }

            return false;
        }

        public bool IsLocalPlayerSessionOwner
        {
            get
            {
                NetworkManager network = NetworkManager.Singleton;
                // Returns false while the local peer is not listening or the list is still empty.
                if (network == null || !network.IsListening || Players == null || Players.Count == 0)
                {
                    return false;
                }

                return CanControlSession(network.LocalClientId);
            }
        }

        /// <summary>
        /// Resolves the owner in this order: OwnerClientId, then the first flagged entry, then the
        /// first entry, then the server's client id, and 0 when no NetworkManager is set.
        /// </summary>
        public ulong SessionOwnerClientId
        {
            get
            {
                if (OwnerClientId.Value != ulong.MaxValue)
                {
                    return OwnerClientId.Value;
                }

                if (Players != null)
                {
                    for (int i = 0; i < Players.Count; i++)
                    {
                        if (Players[i].IsSessionOwner)
                        {
                            return Players[i].ClientId;
                        }
                    }

                    if (Players.Count > 0)
                    {
                        return Players[0].ClientId;
                    }
                }

                return NetworkManager != null ? NetworkManager.ServerClientId : 0UL;
            }
        }

        private void ServerAddPlayer(ulong clientId)
        {
            // Spawn-time seeding and the connect callback can both report the same client, so an
            // id already in the list is skipped.
            if (!IsServer || TryGet(clientId, out _))
            {
                return;
            }

            SessionManager session = SessionManager.Instance;
            // Without a SessionManager the name falls back to "Player N" and the player id is
            // empty, which later becomes "client-{id}".
            string joinName = session != null ? session.ConsumeApprovedName(clientId) : $"Player {clientId + 1}";
            string playerId = session != null ? session.GetApprovedPlayerId(clientId) : string.Empty;

            // Capped at 16 characters, then cut by whole characters to the UTF-8 bytes that the
            // fixed-size FixedString32Bytes name holds.
            if (joinName.Length > GameSettings.MaxNameLength)
            {
                joinName = joinName.Substring(0, GameSettings.MaxNameLength);
            }
            // Removes one character per pass, or two when the string ends in a low surrogate so a
            // surrogate pair is never split. Sixteen 3-byte characters make 48 bytes, and the loop
            // keeps trimming until the byte count fits.
            while (System.Text.Encoding.UTF8.GetByteCount(joinName) > FixedString32Bytes.UTF8MaxLengthInBytes)
            {
                joinName = joinName.Substring(0, joinName.Length - (char.IsLowSurrogate(joinName[joinName.Length - 1]) ? 2 : 1));
            }

            // Decided before the entry is added, because ResolveIncomingOwnership treats an empty
            // list as the first joiner becoming owner.
            bool incomingIsOwner = ResolveIncomingOwnership(clientId, playerId);

            // FindFreeColorIndex runs before this entry is in the list, so the new player's own
            // slot is not counted as taken.
            Players.Add(new PlayerInfo
            {
                ClientId = clientId,
                Name = new FixedString32Bytes(joinName),
                PlayerId = new FixedString64Bytes(
                    string.IsNullOrEmpty(playerId) ? $"client-{clientId}" : playerId),
                Ready = false,
                ColorIndex = FindFreeColorIndex(),
                IsSessionOwner = incomingIsOwner,
                Role = StaffRole.AllRounder
            });

            // ServerSetOwner clears the flag on every other entry. A non-owner join only re-checks
            // that the current owner is still valid.
            if (incomingIsOwner)
            {
                ServerSetOwner(clientId);
            }
            else
            {
                ServerEnsureOwner();
            }

            ServerLog.Event("lobby",
                $"{joinName} joined players={Players.Count} owner={incomingIsOwner}",
                playerId);
        }

        /// <summary>
        /// Rules in order: the first player, or any joiner while no owner is set, becomes owner.
        /// Next, a player id that matches the slots' OwnerPlayerId by ordinal comparison, or a slot
        /// marked as owner, also becomes owner, taking ownership from the current holder.
        /// </summary>
        private bool ResolveIncomingOwnership(ulong clientId, string playerId)
        {
            if (Players.Count == 0)
            {
                return true;
            }

            if (OwnerClientId.Value == ulong.MaxValue)
            {
                return true;
            }

            ServerBootstrap bootstrap = ServerBootstrap.Instance;
            PlayerSlots slots = bootstrap != null ? bootstrap.Slots : null;
            if (slots != null)
            {
                if (!string.IsNullOrEmpty(slots.OwnerPlayerId) &&
                    !string.IsNullOrEmpty(playerId) &&
                    string.Equals(slots.OwnerPlayerId, playerId, System.StringComparison.Ordinal))
                {
                    return true;
                }

                if (slots.TryGetByClientId(clientId, out PlayerSlots.Slot slot) && slot.IsSessionOwner)
                {
                    return true;
                }
            }

            return false;
        }

        private void ServerRemovePlayer(ulong clientId)
        {
            if (!IsServer || Players == null)
            {
                return;
            }

            bool removedOwner = OwnerClientId.Value == clientId;
            // Walks backwards so that RemoveAt does not skip entries, and removes every entry with
            // this id.
            for (int i = Players.Count - 1; i >= 0; i--)
            {
                if (Players[i].ClientId == clientId)
                {
                    removedOwner |= Players[i].IsSessionOwner;
                    Players.RemoveAt(i);
                }
            }

            // Clearing the id first makes ServerPromoteOwner start from no owner. Because entries
            // are only ever appended, index 0 is the earliest still-listed player.
            if (removedOwner || OwnerClientId.Value == clientId)
            {
                OwnerClientId.Value = ulong.MaxValue;
                ServerPromoteOwner();
            }
            else
            {
                ServerEnsureOwner();
            }
        }

        private void ServerPromoteOwner()
        {
            if (!IsServer || Players == null || Players.Count == 0)
            {
                OwnerClientId.Value = ulong.MaxValue;
                return;
            }

            ServerSetOwner(Players[0].ClientId);
        }

        /// <summary>
        /// Keeps the current owner while it is still listed. Otherwise it picks, in order, the
        /// entry whose PlayerId matches the slots' OwnerPlayerId, then the first flagged entry,
        /// then the first entry. ServerSetOwner runs even when the owner is unchanged, which keeps
        /// the flags in sync.
        /// </summary>
        private void ServerEnsureOwner()
        {
            if (!IsServer || Players == null)
            {
                return;
            }

            if (Players.Count == 0)
            {
                OwnerClientId.Value = ulong.MaxValue;
                return;
            }

            ulong owner = OwnerClientId.Value;
            if (owner == ulong.MaxValue || !TryGet(owner, out _))
            {
                owner = ulong.MaxValue;

                ServerBootstrap bootstrap = ServerBootstrap.Instance;
                PlayerSlots slots = bootstrap != null ? bootstrap.Slots : null;
                if (slots != null && !string.IsNullOrEmpty(slots.OwnerPlayerId))
                {
                    for (int i = 0; i < Players.Count; i++)
                    {
                        if (Players[i].PlayerId.ToString() == slots.OwnerPlayerId)
                        {
                            owner = Players[i].ClientId;
                            break;
                        }
                    }
                }

                if (owner == ulong.MaxValue)
                {
                    for (int i = 0; i < Players.Count; i++)
                    {
                        if (Players[i].IsSessionOwner)
                        {
                            owner = Players[i].ClientId;
                            break;
                        }
                    }
                }

                if (owner == ulong.MaxValue)
                {
                    owner = Players[0].ClientId;
                }
            }

            ServerSetOwner(owner);
        }

        /// <summary>
        /// PlayerInfo is a struct, so each changed copy must be stored back. Only entries whose
        /// flag actually differs are written.
        /// </summary>
        private void ServerSetOwner(ulong clientId)
        {
            if (!IsServer || Players == null)
            {
                return;
            }

            OwnerClientId.Value = clientId;

            for (int i = 0; i < Players.Count; i++)
            {
                PlayerInfo info = Players[i];
                bool shouldBeOwner = info.ClientId == clientId;
                if (info.IsSessionOwner != shouldBeOwner)
                {
                    info.IsSessionOwner = shouldBeOwner;
                    Players[i] = info;
                }
            }
        }

        /// <summary>
        /// Returns the lowest index that no entry holds, so with colors 0 and 2 in use it returns
        /// 1. When all four are taken it returns 0 and the colors repeat.
        /// </summary>
        private int FindFreeColorIndex()
        {
            for (int colorIndex = 0; colorIndex < PlayerColors.Length; colorIndex++)
            {
                bool used = false;
                for (int i = 0; i < Players.Count; i++)
                {
                    if (Players[i].ColorIndex == colorIndex)
                    {
                        used = true;
                        break;
                    }
                }

                if (!used)
                {
                    return colorIndex;
                }
            }

            return 0;
        }

        /// <summary>
        /// Clears Ready on every entry, writing back only the entries that were set.
        /// </summary>
        public void ServerResetReady()
        {
            if (!IsServer || Players == null)
            {
                return;
            }

            for (int i = 0; i < Players.Count; i++)
            {
                PlayerInfo info = Players[i];
                if (info.Ready)
                {
                    info.Ready = false;
                    Players[i] = info;
                }
            }
        }

        public void RequestSetReady(bool ready)
        {
            // Calls made before the object spawns are dropped without sending anything.
            if (IsSpawned)
            {
                SetReadyRpc(ready);
            }
        }

        public void RequestSetRole(StaffRole role)
        {
            if (IsSpawned)
            {
                SetRoleRpc(role);
            }
        }

        public StaffRole GetRole(ulong clientId)
        {
            return TryGet(clientId, out PlayerInfo info) ? info.Role : StaffRole.AllRounder;
        }

        public StaffRole LocalRole
        {
            get
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Falls back to AllRounder when there is no NetworkManager or the local client is
                // not listed.
                return nm != null ? GetRole(nm.LocalClientId) : StaffRole.AllRounder;
            }
        }

        [Rpc(SendTo.Server)]
        private void SetReadyRpc(bool ready, RpcParams rpcParams = default)
        {
            // The sender id comes from the RPC's receive metadata, so each caller can only change
            // its own entry.
            ulong sender = rpcParams.Receive.SenderClientId;
            for (int i = 0; i < Players.Count; i++)
            {
                if (Players[i].ClientId != sender)
                {
                    continue;
                }

                PlayerInfo info = Players[i];
                info.Ready = ready;
                Players[i] = info;

                // Only a lone player readying up asks ShiftManager to try an automatic start. With
                // more players, nothing here starts the shift.
                if (ready && Players.Count == 1)
                {
                    ShiftManager sm = ShiftManager.Instance;
                    if (sm != null)
                    {
                        sm.ServerTryAutoStartShift();
                    }
                }

                break;
            }
        }
    }
}
