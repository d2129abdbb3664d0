/*
 * Keeps the scene's HotelRoom components in a list sorted by RoomIndex and exposes them through a
 * static Instance. On network spawn every peer gathers the rooms, and the server then sets how
 * many are unlocked from a base count plus bought ExtraRoom upgrades. While spawned, the server
 * ticks every room each frame and handles guest assignment, resets and random picks. Since the
 * list stays in index order, the lowest-indexed qualifying room always wins an assignment.
 */
using System.Collections.Generic;
using HotelTogether.Core;
using HotelTogether.Guests;
using HotelTogether.Progression;
using HotelTogether.Rooms;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// Singleton that owns the list of rooms and drives timers.
    /// Server-authoritative.
    /// </summary>
    public class RoomRegistry : NetworkBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only if it still points to this object, so a newer
        /// registry keeps its reference.
        /// </summary>
        public static RoomRegistry Instance { get; private set; }

        [Header("Config")]
        [Tooltip("Rooms available before any 'additional room' upgrade is bought.")]
        public int BaseUnlockedRooms = 6;

        /// <summary>
        /// The server writes this value in ServerRefreshUnlockedRooms.
        /// </summary>
        public readonly NetworkVariable<int> UnlockedRooms = new NetworkVariable<int>(6);

        private readonly List<HotelRoom> _rooms = new List<HotelRoom>();

        public IReadOnlyList<HotelRoom> Rooms => _rooms;
        public int TotalRooms => _rooms.Count;

        private void Awake()
        {
            Instance = this;
        }

        public override void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            // Runs on every peer so clients can use the accessors; only the server goes on to
            // change unlock state.
            CollectRooms();
            if (IsServer)
                ServerRefreshUnlockedRooms();
        }

        private void CollectRooms()
        {
            _rooms.Clear();
            _rooms.AddRange(FindObjectsByType<HotelRoom>(FindObjectsSortMode.None));
            // Sorting by RoomIndex gives later loops lowest-index-first order, which first-fit
            // assignment relies on.
            _rooms.Sort((a, b) => a.RoomIndex.CompareTo(b.RoomIndex));

            if (_rooms.Count == 0)
                GameLog.Error("[Hotel] No HotelRoom components found. Rebuild the hotel scene.", this);
        }

        private void Update()
        {
            // Timers advance only on the server, once per frame, with the same delta for every
            // room; null entries are skipped.
            if (!IsServer || !IsSpawned) return;

            float delta = Time.deltaTime;
            for (int i = 0; i < _rooms.Count; i++)
                _rooms[i]?.ServerTick(delta);
        }

        // ---------------- Accessors ----------------

        public HotelRoom GetRoom(int index)
        {
            // Matches on RoomIndex, not list position, and returns null when no room has that
            // index.
            for (int i = 0; i < _rooms.Count; i++)
                if (_rooms[i] != null && _rooms[i].RoomIndex == index) return _rooms[i];
            return null;
        }

        public int CountRooms(RoomState state)
        {
            int count = 0;
            for (int i = 0; i < _rooms.Count; i++)
            {
                HotelRoom r = _rooms[i];
                // Locked or unspawned rooms are never counted, whatever their state.
                if (r != null && r.IsSpawned && r.Unlocked.Value && r.State.Value == state)
                    count++;
            }
            return count;
        }

        public int CountUnlocked()
        {
            int count = 0;
            // Unlike CountRooms, this does not check IsSpawned.
            for (int i = 0; i < _rooms.Count; i++)
                if (_rooms[i] != null && _rooms[i].Unlocked.Value) count++;
            return count;
        }

        // ---------------- Server commands ----------------

        /// <summary>Re-applies the unlocked-room count from base + upgrades. Server only.</summary>
        public void ServerRefreshUnlockedRooms()
        {
            if (!IsServer) return;

            int extra = UpgradeManager.Instance != null
                ? UpgradeManager.Instance.GetCount(UpgradeEffect.ExtraRoom)
                : 0;
            // The clamp keeps the target between 1 and the room count. For example, a base of 6
            // plus 3 upgrades with 8 rooms gives 8, and an empty list gives 1.
            int target = Mathf.Clamp(BaseUnlockedRooms + extra, 1, Mathf.Max(1, _rooms.Count));
            UnlockedRooms.Value = target;

            for (int i = 0; i < _rooms.Count; i++)
            {
                HotelRoom r = _rooms[i];
                if (r == null) continue;
                // Unlocking goes by RoomIndex rather than list position, so a target of 6 unlocks
                // indexes 0 to 5.
                r.ServerSetUnlocked(r.RoomIndex < target);
            }
        }

        /// <summary>Assigns the guest to the first available unlocked room. Server only.</summary>
        public HotelRoom ServerAssignAvailableRoom(Guest guest)
        {
            if (!IsServer || guest == null) return null;

            for (int i = 0; i < _rooms.Count; i++)
            {
                HotelRoom room = _rooms[i];
                if (room != null && room.IsSpawned && room.CanAcceptGuest)
                {
                    // Takes the first room in index order that can accept a guest; the method
                    // returns null when no room qualifies.
                    room.ServerAssignGuest(guest);
                    return room;
                }
            }
            return null;
        }

        public void ServerResetAllRooms()
        {
            if (!IsServer) return;

            for (int i = 0; i < _rooms.Count; i++)
                _rooms[i]?.ServerReset();

            // After the reset, unlock states are applied again from the base count and upgrades.
            ServerRefreshUnlockedRooms();
        }

        /// <summary>Picks a random unlocked room, optionally only occupied ones.</summary>
        public HotelRoom ServerPickRandomRoom(bool requireOccupied)
        {
            var candidates = new List<HotelRoom>();
            for (int i = 0; i < _rooms.Count; i++)
            {
                HotelRoom r = _rooms[i];
                if (r == null || !r.IsSpawned || !r.Unlocked.Value) continue;
                if (requireOccupied && r.Occupant == null) continue;
                candidates.Add(r);
            }
            // Random.Range with int arguments excludes the upper bound, so every candidate has an
            // equal chance.
            return candidates.Count == 0 ? null : candidates[Random.Range(0, candidates.Count)];
        }
    }
}
