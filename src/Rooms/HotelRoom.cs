/*
 * Runs one guest room on the server and mirrors its state to clients through server-written
 * network variables. Each ServerTick lowers Cleanliness while a guest occupies the room and raises
 * it while registered cleaners work. It then re-derives State from occupancy and cleanliness, and
 * a Dirty to Available change records a cleaned room and hands out towels. Clients change the room
 * only through server RPCs: begin and end cleaning, and resolving the room's current request.
 * Occupant, the cleaner set and the spawned request prop are server-side fields that are not
 * replicated.
 */
using System.Collections.Generic;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Guests;
using HotelTogether.Hotel;
using HotelTogether.Items;
using HotelTogether.Networking;
using HotelTogether.Player;
using HotelTogether.Progression;
using HotelTogether.Requests;
using HotelTogether.Shift;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Rooms
{
    /// <summary>One authoritative guest room. Identity and server-owned dirtiness are intentionally split.</summary>
    public class HotelRoom : NetworkBehaviour
    {
        [Header("Identity")]
        public int RoomIndex;
        /// <summary>
        /// Only ServerRefreshState and ServerReset write this, so clients only ever see states
        /// derived on the server.
        /// </summary>
        public readonly NetworkVariable<RoomState> State = new(RoomState.Available, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Kept within 0 to 100 because every write path clamps it.
        /// </summary>
        public readonly NetworkVariable<float> Cleanliness = new(100f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> Unlocked = new(true, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        /// <summary>
        /// Mirrors the size of _cleaners for display, since the set itself is not replicated.
        /// </summary>
        public readonly NetworkVariable<int> CleanerCount = new(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        [Header("Navigation")]
        public Transform HallPoint;
        public Transform DoorPoint;
        public Transform InsidePoint;
        public Transform BathroomPoint;
        public Transform PropSpawnPoint;

        [Header("Room objects")]
        public DoorController Door;
        public Repairable Sink;
        public Repairable RoomLight;
        public RoomVisuals Visuals;

        /// <summary>
        /// Set only on the server, so on clients this stays null and CanAcceptGuest there depends
        /// on Unlocked and State alone.
        /// </summary>
        public Guest Occupant { get; private set; }
        public string DisplayName => $"Room {RoomIndex + 1}";
        public bool IsDirty => Cleanliness.Value < DirtyThreshold;
        /// <summary>
        /// Falls back to 55 without balance data; IsDirty compares strictly, so a room at exactly
        /// 55 counts as clean.
        /// </summary>
        public static float DirtyThreshold => GameContent.BalanceOrNull != null ? GameContent.BalanceOrNull.DirtyThreshold : 55f;

        public bool CanAcceptGuest => Unlocked.Value && State.Value == RoomState.Available && Occupant == null;
        /// <summary>
        /// A set, so a repeated begin-clean from the same client does not count that player twice.
        /// </summary>
        private readonly HashSet<ulong> _cleaners = new();
        private CarryableObject _spawnedProp;
        /// <summary>
        /// Latch that lets ServerNotifyRoomCleaned fire once each time cleanliness rises to 95,
        /// re-armed when it drops back below.
        /// </summary>
        private bool _cleanNotificationSent;
        public const float CleanRequestThreshold = 95f;
        /// <summary>
        /// The door offers cleaning only below this value, so rooms at 99 or above cannot be
        /// polished further.
        /// </summary>
        public const float CleanableBelow = 99f;

        /// <summary>
        /// Scales mess and cleaning by deltaTime and does nothing until balance data exists; with
        /// two cleaners, a rate of 10 per second and no bonuses, cleanliness rises 10 × 1.6 = 16
        /// per second.
        /// </summary>
        public void ServerTick(float deltaTime)
        {
            if (!IsServer || !IsSpawned) return;
            var balance = GameContent.BalanceOrNull;
            if (balance == null) return;

            float cleanliness = Cleanliness.Value;
            if (Occupant != null)
            {
                // Without a shift manager the Normal day modifier sets the mess rate.
                float shiftMessMultiplier = ShiftCampaign.MessMultiplier(ShiftManager.Instance != null
                    ? ShiftManager.Instance.CurrentDay.Value
                    : DayModifier.Normal);
                float mess = balance.MessPerSecond * Occupant.MessMultiplier * shiftMessMultiplier;
                cleanliness -= mess * deltaTime;
            }
            // Prunes disconnected clients before counting, so CleanerCount is corrected here even
            // when no end-clean arrives.
            int cleaners = CountConnectedCleaners();
            if (cleaners != CleanerCount.Value) CleanerCount.Value = cleaners;
            if (cleaners > 0)
            {
                float staffMultiplier = BestRoleMultiplierAmong(_cleaners, UpgradeEffect.StaffHousekeeping);
                float speed = balance.CleanRatePerSecond * staffMultiplier
                              * UpgradeManager.Multiplier(UpgradeEffect.CleaningSpeed);
                // Each extra cleaner adds 60%: one cleaner gives 1.0 and three give 2.2.
                float cooperation = 1f + (cleaners - 1) * 0.6f;
                cleanliness += speed * cooperation * deltaTime;
            }
            cleanliness = Mathf.Clamp(cleanliness, 0f, 100f);
            // Skips the write when the value has not really moved, so the variable is not re-sent
            // each tick.
            if (!Mathf.Approximately(cleanliness, Cleanliness.Value)) Cleanliness.Value = cleanliness;
            // Runs every tick, so State and the clean notification track cleanliness even when
            // nothing changed this tick.
            ServerRefreshState();
        }

        // A disconnection can skip OnNetworkDespawn cleanup, which would silently
        // multiply every future cleaning tick. This server-only prune keeps the
        // displayed and actual cooperation count honest at the cost of O(cleaners).
        private int CountConnectedCleaners()
        {
            if (_cleaners.Count == 0) return 0;
            _cleaners.RemoveWhere(IsClientGone);
            return _cleaners.Count;
        }

        /// <summary>
        /// Linear scan of the connected client ids; an id missing from that list counts as gone.
        /// </summary>
        private bool IsClientGone(ulong clientId)
        {
            IReadOnlyList<ulong> connected = NetworkManager.ConnectedClientsIds;
            for (int i = 0; i < connected.Count; i++)
            {
                if (connected[i] == clientId) return false;
            }
            return true;
        }

        // Multiple trained cleaners use their best roster bonus for the room's
        // speed while still letting headcount add a cooperation bonus. This keeps
        // staffing choices understandable: better people are faster, two people
        // are more resilient than one.
        private static float BestRoleMultiplierAmong(HashSet<ulong> clients, UpgradeEffect staffEffect)
        {
            // Starting at 1 means a role multiplier below 1 never slows cleaning, and an empty set
            // or missing registry yields 1.
            float best = 1f;
            var registry = PlayerRegistry.Instance;
            if (registry == null || clients == null) return best;
            foreach (ulong client in clients)
            {
                float multiplier = ShiftCampaign.RoleMultiplier(registry.GetRole(client), staffEffect, 1f);
                if (multiplier > best) best = multiplier;
            }
            return best;
        }

        private void ServerRefreshState()
        {
            // State is recomputed from occupancy and cleanliness on every call rather than being
            // tracked independently.
            RoomState next = GameMath.EvaluateRoomState(Occupant != null, Cleanliness.Value, DirtyThreshold);
            if (State.Value != next)
            {
                RoomState old = State.Value;
                State.Value = next;
                // Only a Dirty to Available transition counts as a cleaned room and hands out laundry.
                // This hands-out happens before the set is pruned again, so only players who were
                // cleaning on this tick receive a towel.
                if (old == RoomState.Dirty && next == RoomState.Available)
                {
                    HotelEconomy.Instance?.ServerRecordRoomCleaned();
                    ServerGiveDirtyLaundryToCleaners();
                }
            }
            if (Cleanliness.Value >= CleanRequestThreshold)
            {
                if (!_cleanNotificationSent)
                {
                    _cleanNotificationSent = true;
                    RequestManager.Instance?.ServerNotifyRoomCleaned(RoomIndex);
                }
            }
            else _cleanNotificationSent = false;
        }

        /// <summary>
        /// Recomputes state at once so the new occupancy shows without waiting for the next tick.
        /// </summary>
        public void ServerAssignGuest(Guest guest)
        {
            if (!IsServer) return;
            Occupant = guest;
            ServerRefreshState();
        }

        public void ServerReleaseGuest()
        {
            if (!IsServer) return;
            var balance = GameContent.BalanceOrNull;
            float penalty = balance != null
                ? balance.CheckoutCleanlinessPenalty
                : 35f;
            // Read before Occupant is cleared; with the default 35 penalty and a multiplier of
            // 1.5, a room at 100 drops to 47.5, below the default dirty threshold.
            float multiplier = Occupant != null ? Occupant.MessMultiplier : 1f;
            Occupant = null;
            Cleanliness.Value = Mathf.Clamp(Cleanliness.Value - penalty * multiplier, 0f, 100f);
            ServerRefreshState();
        }

        /// <summary>
        /// Players whose player object cannot be found are skipped and get no towel.
        /// </summary>
        private void ServerGiveDirtyLaundryToCleaners()
        {
            foreach (ulong clientId in _cleaners)
            {
                if (!PlayerLookup.TryGetPlayerObject(NetworkManager, clientId, out var playerObject)) continue;
                playerObject.GetComponent<PlayerInventory>()?.ServerTryAddItem(ItemType.DirtyTowel);
            }
        }

        /// <summary>
        /// Does no item check itself; BeginCleanRpc checks for cleaning spray before calling this.
        /// </summary>
        public void ServerBeginClean(ulong clientId)
        {
            if (!IsServer) return;
            _cleaners.Add(clientId);
        }

        public void ServerEndClean(ulong clientId)
        {
            if (!IsServer) return;
            _cleaners.Remove(clientId);
            // Updated immediately so clients see the lower count without waiting for the next
            // tick's prune.
            CleanerCount.Value = _cleaners.Count;
        }

        public void ServerSetUnlocked(bool unlocked)
        {
            if (!IsServer) return;
            Unlocked.Value = unlocked;
        }

        public void ServerReset()
        {
            if (!IsServer) return;
            // This restores a fresh Empty room at 100: no occupant, no cleaners, prop gone,
            // fixtures repaired and the door closed. The state is set to Available first, so the
            // recompute from those values counts no cleaned room.
            State.Value = RoomState.Available;
            Occupant = null;
            _cleaners.Clear();
            CleanerCount.Value = 0;
            Cleanliness.Value = 100f;
            ServerDespawnProp();
            Sink?.ServerRepairImmediately();
            RoomLight?.ServerRepairImmediately();
            Door?.ServerSetOpen(false);
            ServerRefreshState();
        }

        public void ServerAddMess(float amount)
        {
            if (!IsServer) return;
            // Mathf.Abs makes a negative amount add mess too, never clean.
            Cleanliness.Value = Mathf.Clamp(Cleanliness.Value - Mathf.Abs(amount), 0f, 100f);
            ServerRefreshState();
        }

        public CarryableObject ServerSpawnRequestProp(GameObject prefab)
        {
            // Any earlier prop is despawned first, so a room holds at most one prop it tracks.
            if (!IsServer || prefab == null) return null;
            ServerDespawnProp();
            Vector3 position = PropSpawnPoint != null ? PropSpawnPoint.position : transform.position + Vector3.up;
            var instance = Instantiate(prefab, position, Quaternion.identity);
            var networked = instance.GetComponent<NetworkObject>();
            var carryable = instance.GetComponent<CarryableObject>();
            // On a prefab without both components the instance is destroyed and null is returned,
            // leaving no prop tracked.
            if (networked == null || carryable == null)
            {
                GameLog.Error("[Room] Request prop prefab is missing NetworkObject or CarryableObject.", this);
                Destroy(instance);
                return null;
            }
            carryable.OriginRoomIndex = RoomIndex;
            // OriginRoomIndex is set before Spawn and ServerSetRoomIndex after it; passing true to
            // Spawn makes the object be destroyed with its scene.
            networked.Spawn(true);
            carryable.ServerSetRoomIndex(RoomIndex);
            _spawnedProp = carryable;
            return carryable;
        }

        private void ServerDespawnProp()
        {
            if (_spawnedProp != null)
            {
                _spawnedProp.ServerDespawn();
                _spawnedProp = null;
            }
        }

        public void ServerOnRequestEnded(RequestType type, bool completed)
        {
            if (!IsServer) return;
            if (type == RequestType.TrashPickup)
            {
                // A completed trash pickup only forgets the prop so it is not despawned by this
                // room; a failed one removes it.
                if (completed) _spawnedProp = null; else ServerDespawnProp();
            }
        }

        public override void OnNetworkDespawn()
        {
            _cleaners.Clear();
        }

        [Rpc(SendTo.Server)]
        private void BeginCleanRpc(RpcParams rpcParams = default)
        {
            // The spray check uses the sender id from the RPC, so a client can only start cleaning
            // as itself.
            if (!PlayerLookup.SenderHasItem(NetworkManager, rpcParams.Receive.SenderClientId, ItemType.CleaningSpray)) return;
            ServerBeginClean(rpcParams.Receive.SenderClientId);
        }

        [Rpc(SendTo.Server)]
        private void EndCleanRpc(RpcParams rpcParams = default)
        {
            ServerEndClean(rpcParams.Receive.SenderClientId);
        }

        public void RequestBeginClean()
        {
            // RPCs require a spawned object, so requests are dropped silently before spawn.
            if (IsSpawned) BeginCleanRpc(default);
        }

        public void RequestEndClean()
        {
            if (IsSpawned) EndCleanRpc(default);
        }

        public void RequestResolveRoomRequest(NetworkObject playerObject)
        {
            if (IsSpawned && playerObject != null) ResolveRequestRpc(playerObject, default);
        }

        [Rpc(SendTo.Server)]
        private void ResolveRequestRpc(NetworkObjectReference playerRef, RpcParams rpcParams = default)
        {
            // If the reference cannot be resolved for the sender, nothing happens.
            if (!PlayerLookup.TryResolveSenderObject(playerRef, rpcParams.Receive.SenderClientId, out var playerObject)) return;
            var manager = RequestManager.Instance;
            // Missing manager, request or definition ends the call without effect.
            if (manager == null || !manager.TryGetRoomRequest(RoomIndex, out var request)) return;
            var definition = GameContent.Instance != null ? GameContent.Instance.GetRequest(request.Type) : null;
            if (definition == null) return;
            // The server evaluates the *current* inventory at the moment the button
            // is pressed. No holding state is stored or prejudged by the client.
            manager.ServerTryResolve(request.Id, playerObject, definition.Resolution);
        }
    }
}
