/*
 * Holds the server-managed list of open requests, at most one per room, and carries each to
 * completion or timeout. ServerCreateRequest adds requests. Update fails those whose server-time
 * deadline has passed, while ServerTryResolve and the cleaned and repair notifications complete
 * them. Both endings adjust the guest and HotelEconomy, call the room's ServerOnRequestEnded and
 * broadcast a RequestEventRpc. The clear methods drop requests without penalties, rewards or
 * events. Guests are stored by network object id and looked up among spawned objects when needed,
 * so a despawned guest simply gets no satisfaction change.
 */
using System;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Guests;
using HotelTogether.Hotel;
using HotelTogether.Player;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Requests
{
    /// <summary>
    /// Networked active-request list and the <i>only</i> way rooms gain needs.
    /// Every UI surface reads the same <see cref="Active"/> list.
    ///
    /// Server-authoritative: create → fail-on-timeout → resolve all run on the
    /// server; clients render the list and play events.
    /// </summary>
    public class RequestManager : NetworkBehaviour
    {
        public static RequestManager Instance { get; private set; }
        /// <summary>
        /// Built in Awake so the list exists before the object spawns, as Netcode needs for network
        /// variables.
        /// </summary>
        public NetworkList<RequestData> Active { get; private set; }

        /// <summary>Fired on clients when a request is created/completed/fails.</summary>
        public event Action<RequestEventKind, int, RequestType> RequestEvent;

        /// <summary>
        /// Ids start at 1 and only rise, on the server; nothing in this class resets them, so ids
        /// stay unique while this instance lives.
        /// </summary>
        int _nextId = 1;

        void Awake()
        {
            Instance = this;
            Active = new NetworkList<RequestData>();
        }

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Falls back to 0 when there is no NetworkManager.
        /// </summary>
        public double ServerTimeNow => NetworkManager != null ? NetworkManager.ServerTime.Time : 0;
        public int ActiveCount => Active != null ? Active.Count : 0;

        /// <summary>
        /// Returns the first match in list order; because creation refuses a second request per
        /// room, there is at most one.
        /// </summary>
        public bool TryGetRoomRequest(int roomIndex, out RequestData request)
        {
            if (Active != null)
                for (int i = 0; i < Active.Count; i++)
                    if (Active[i].RoomIndex == roomIndex) { request = Active[i]; return true; }
            request = default;
            return false;
        }

        public bool TryGetRoomRequestOfType(int roomIndex, RequestType type, out RequestData request)
        {
            if (Active != null)
                for (int i = 0; i < Active.Count; i++)
                    if (Active[i].RoomIndex == roomIndex && Active[i].Type == type) { request = Active[i]; return true; }
            request = default;
            return false;
        }

        /// <summary>
        /// The index is what RemoveAt needs, and it is valid only until the list changes.
        /// </summary>
        public bool TryGetById(int id, out RequestData request, out int index)
        {
            if (Active != null)
                for (int i = 0; i < Active.Count; i++)
                    if (Active[i].Id == id) { request = Active[i]; index = i; return true; }
            request = default;
            index = -1;
            return false;
        }

        /// <summary>The live trash pickup request for a room, if any.</summary>
        public bool TryGetDisposalRequestForRoom(int roomIndex, out RequestData request)
            => TryGetRoomRequestOfType(roomIndex, RequestType.TrashPickup, out request);

        /// <summary>Server: add a request for a room, bounded and de-duplicated.</summary>
        public bool ServerCreateRequest(RequestDefinition definition, int roomIndex, Guest guest)
        {
            if (!IsServer || definition == null || Active == null) return false;
            var balance = GameContent.BalanceOrNull;
            // Without balance config, the cap falls back to 10 open requests.
            int maxActive = balance != null ? balance.MaxActiveRequests : 10;
            if (Active.Count >= maxActive) return false;
            // Any open request in the room blocks a new one, even one of a different type.
            if (TryGetRoomRequest(roomIndex, out _)) return false;  // one request per room

            var request = new RequestData
            {
                Id = _nextId++,
                Type = definition.Type,
                RoomIndex = roomIndex,
                GuestNetworkObjectId = guest != null && guest.NetworkObject != null ? guest.NetworkObject.NetworkObjectId : 0,
                StartTime = ServerTimeNow,
                Duration = Mathf.Max(5f, definition.DurationSeconds),
            };
            Active.Add(request);
            RequestEventRpc(RequestEventKind.Created, roomIndex, definition.Type);
            return true;
        }

        void Update()
        {
            if (!IsServer || !IsSpawned || Active == null) return;
            double now = ServerTimeNow;
            // Walks backwards because a failure removes element i; walking forwards would skip the
            // element after each removal.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var r = Active[i];
                // Uses <= 0 because SecondsRemaining clamps at zero, so reaching the deadline
                // exactly counts as expired.
                if (r.SecondsRemaining(now) <= 0f)
                    ServerFailRequest(i, r);
            }
        }

        void ServerFailRequest(int index, RequestData request)
        {
            var content = GameContent.Instance;
            var definition = content != null ? content.GetRequest(request.Type) : null;
            var guest = FindGuest(request.GuestNetworkObjectId);
            // Satisfaction is penalised only if the guest is still spawned and the definition is
            // known, reputation needs only the definition, and the failure is recorded either way.
            if (guest != null && definition != null)
                guest.ServerChangeSatisfaction(-definition.SatisfactionPenalty, "ignored request");
            if (definition != null)
                HotelEconomy.Instance?.ServerAddReputation(-definition.ReputationPenalty, "ignored request");
            HotelEconomy.Instance?.ServerRecordRequest(false);

            // Removed before the room callback and the event, so handlers that query this manager
            // no longer see it.
            Active.RemoveAt(index);
            RoomRegistry.Instance?.GetRoom(request.RoomIndex)?.ServerOnRequestEnded(request.Type, completed: false);
            RequestEventRpc(RequestEventKind.Failed, request.RoomIndex, request.Type);
        }

        // -------------------------------------------------------------- resolution ---

        /// <summary>
        /// Server-validated resolution of a Talk/Deliver/Disposal request. The
        /// resolution context is checked against the definition.
        /// </summary>
        public bool ServerTryResolve(int requestId, NetworkObject playerObject, RequestResolution context)
        {
            if (!IsServer || !TryGetById(requestId, out var request, out int index)) return false;
            var content = GameContent.Instance;
            var definition = content != null ? content.GetRequest(request.Type) : null;
            if (definition == null) return false;
            // Context gate: the resolution must match the definition.
            if (definition.Resolution != context) return false;

            var inventory = playerObject != null ? playerObject.GetComponent<PlayerInventory>() : null;
            var carry = playerObject != null ? playerObject.GetComponent<PlayerCarry>() : null;
            // Each resolution kind has its own material check; a failed check returns false with
            // nothing consumed.
            switch (context)
            {
                case RequestResolution.DeliverItem:
                    if (inventory == null || !inventory.ServerHasItem(definition.RequiredItem)) return false;
                    // Possession is always required, but the item is taken only when the
                    // definition consumes it.
                    if (definition.ConsumesItem) inventory.ServerConsumeItem(definition.RequiredItem);
                    break;
                case RequestResolution.DeliverCarryable:
                case RequestResolution.Disposal:
                    // Carryable delivery and disposal share one rule: the carried type must match,
                    // and the carried object is always consumed.
                    if (carry == null || carry.CarriedType.Value != definition.RequiredCarryable) return false;
                    carry.ServerConsumeCarried();
                    break;
                // Talk needs nothing beyond the context match above.
                case RequestResolution.Talk:
                    break;
                default:
                    return false;
            }
            ServerCompleteRequest(index, request, definition);
            return true;
        }

        /// <summary>Called after a room is cleaned — completes its clean request.</summary>
        public void ServerNotifyRoomCleaned(int roomIndex)
        {
            if (!IsServer || !TryGetRoomRequestOfType(roomIndex, RequestType.CleanRoom, out var request)) return;
            // Looked up again by Id because the by-room lookup gives no index for removal.
            if (TryGetById(request.Id, out var found, out int index))
                ServerCompleteRequest(index, found, GameContent.Instance?.GetRequest(found.Type));
        }

        /// <summary>Called after a repair object is fixed.</summary>
        public void ServerNotifyRepairCompleted(int roomIndex, RequestType type)
        {
            if (!IsServer || !TryGetRoomRequestOfType(roomIndex, type, out var request)) return;
            if (TryGetById(request.Id, out var found, out int index))
                ServerCompleteRequest(index, found, GameContent.Instance?.GetRequest(found.Type));
        }

        void ServerCompleteRequest(int index, RequestData request, RequestDefinition definition)
        {
            // Removed first, so the room callback and listeners see the list without it.
            Active.RemoveAt(index);
            var guest = FindGuest(request.GuestNetworkObjectId);
            var economy = HotelEconomy.Instance;
            if (definition != null)
            {
                guest?.ServerChangeSatisfaction(definition.SatisfactionReward, "request completed");
                economy?.ServerAddMoney(definition.MoneyReward,
                    $"{definition.DisplayName} for room {request.RoomIndex + 1}",
                    MoneyKind.Revenue);
                economy?.ServerAddReputation(definition.ReputationReward, "request completed");
            }
            economy?.ServerRecordRequest(true);

            RoomRegistry.Instance?.GetRoom(request.RoomIndex)?.ServerOnRequestEnded(request.Type, completed: true);
            RequestEventRpc(RequestEventKind.Completed, request.RoomIndex, request.Type);
        }

        /// <summary>Server: drop every request (end-of-shift reset). No penalties.</summary>
        public void ServerClearAll()
        {
            if (!IsServer || Active == null) return;
            // Backwards for safe removal; each room is told the request ended uncompleted, but no
            // economy record or client event follows.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                RoomRegistry.Instance?.GetRoom(Active[i].RoomIndex)?.ServerOnRequestEnded(Active[i].Type, false);
                Active.RemoveAt(i);
            }
        }

        /// <summary>Server: a guest left — drop its requests.</summary>
        public void ServerClearRequestsForGuest(Guest guest)
        {
            // The guest must still have a network object, because requests are matched on its id.
            if (!IsServer || Active == null || guest == null || guest.NetworkObject == null) return;
            ulong id = guest.NetworkObject.NetworkObjectId;
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                if (Active[i].GuestNetworkObjectId != id) continue;
                RoomRegistry.Instance?.GetRoom(Active[i].RoomIndex)?.ServerOnRequestEnded(Active[i].Type, false);
                Active.RemoveAt(i);
            }
        }

        Guest FindGuest(ulong networkObjectId)
        {
            // Id 0 or a missing spawn manager short-circuits to no guest.
            if (networkObjectId == 0 || NetworkManager == null || NetworkManager.SpawnManager == null) return null;
            if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out var networkObject) && networkObject != null)
                return networkObject.GetComponent<Guest>();
            return null;
        }

        /// <summary>
        /// ClientsAndHost also runs the handler on a host, so the host's own UI hears the event.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void RequestEventRpc(RequestEventKind kind, int roomIndex, RequestType type)
        {
            RequestEvent?.Invoke(kind, roomIndex, type);
        }
    }
}
