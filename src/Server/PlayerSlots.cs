using System;
using System.Collections.Generic;
using HotelTogether.Networking;

namespace HotelTogether.Server
{
    /// <summary>
    /// Fixed player slots with a disconnect window.
    ///
    /// Keyed by the stable PlayerId from the token, never by the transport client id:
    /// the client id changes on reconnect. A disconnected slot is held for the reconnect
    /// window; after that it is released to new joiners.
    /// </summary>
    public class PlayerSlots
    {
        /// <summary>
        /// Mutable and shared by reference: callers that read it through All or TryGet see later
        /// changes.
        /// </summary>
        public class Slot
        {
            public string PlayerId;
            public string DisplayName;
            public ulong ClientId;
            public bool Connected;
            public bool IsSessionOwner;
            /// <summary>0 while connected; otherwise the time the window expires.</summary>
            public double ReservedUntil;
            public int Reconnects;
        }

        /// <summary>
        /// Ordinal keys: player ids differing only in case are separate seats.
        /// </summary>
        private readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>(StringComparer.Ordinal);
        private readonly int _maxPlayers;
        private readonly float _reconnectWindowSeconds;

        public PlayerSlots(int maxPlayers, float reconnectWindowSeconds)
        {
            // Clamped so a zero or negative setting still allows one player; a negative window
            // becomes zero, which makes reservations expire on the next sweep.
            _maxPlayers = Math.Max(1, maxPlayers);
            _reconnectWindowSeconds = Math.Max(0f, reconnectWindowSeconds);
        }

        public int Capacity => _maxPlayers;

        public int ConnectedCount
        {
            get
            {
                var count = 0;
                foreach (var slot in _slots.Values)
                {
                    if (slot.Connected)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>Seats held for a disconnected player - occupied, not free.</summary>
        public int ReservedCount
        {
            get
            {
                var count = 0;
                foreach (var slot in _slots.Values)
                {
                    if (!slot.Connected)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        /// <summary>
        /// Both connected and reserved seats count toward capacity, so SessionFull can occur while
        /// fewer than Capacity players are connected.
        /// </summary>
        public int OccupiedCount => _slots.Count;

        public bool IsEmpty => _slots.Count == 0;

        public string OwnerPlayerId { get; private set; }

        public IEnumerable<Slot> All => _slots.Values;

        /// <summary>
        /// Reserves a seat for a player that is about to connect.
        /// </summary>
        /// <param name="isReconnect">
        /// True when this player already had a seat: it reclaims it rather than taking a new
        /// one, and ownership is not re-derived.
        /// </param>
        public bool TryReserve(string playerId, string displayName, bool claimsOwnership, double nowSeconds,
            out bool isReconnect, out NetworkErrorCode error)
        {
            isReconnect = false;
            error = NetworkErrorCode.None;

            if (string.IsNullOrEmpty(playerId))
            {
                error = NetworkErrorCode.InvalidToken;
                return false;
            }

            // Existing-seat handling comes before the capacity check, so a returning player is
            // readmitted even when the server is full.
            if (_slots.TryGetValue(playerId, out var existing))
            {
                if (existing.Connected)
                {
                    // Same PlayerId from two transports at once is not an ordinary
                    // reconnect, so a live seat is held firmly.
                    error = NetworkErrorCode.ConnectionRefused;
                    return false;
                }

                // Reconnect: the seat is reclaimed and held for a new window until the player connects.
                isReconnect = true;
                existing.Reconnects++;
                existing.ReservedUntil = nowSeconds + _reconnectWindowSeconds;
                existing.DisplayName = string.IsNullOrEmpty(displayName) ? existing.DisplayName : displayName;
                return true;
            }

            if (_slots.Count >= _maxPlayers)
            {
                error = NetworkErrorCode.SessionFull;
                return false;
            }

            var slot = new Slot
            {
                PlayerId = playerId,
                DisplayName = displayName,
                Connected = false,
                IsSessionOwner = claimsOwnership || _slots.Count == 0,
                ReservedUntil = nowSeconds + _reconnectWindowSeconds,
            };
            _slots[playerId] = slot;

            if (slot.IsSessionOwner && string.IsNullOrEmpty(OwnerPlayerId))
            {
                OwnerPlayerId = playerId;
            }

            return true;
        }

        public void MarkConnected(string playerId, ulong clientId)
        {
            if (_slots.TryGetValue(playerId, out var slot))
            {
                slot.Connected = true;
                slot.ClientId = clientId;
                slot.ReservedUntil = 0;

                // Backfills ownership when no owner is recorded, such as after promotion found
                // nobody connected.
                if (string.IsNullOrEmpty(OwnerPlayerId))
                {
                    OwnerPlayerId = playerId;
                    slot.IsSessionOwner = true;
                }
            }
        }

        /// <summary>The occupying slot for a transport client, or null if unknown.</summary>
        public Slot MarkDisconnected(ulong clientId, double nowSeconds)
        {
            foreach (var slot in _slots.Values)
            {
                if (slot.Connected && slot.ClientId == clientId)
                {
                    slot.Connected = false;
                    // Zero is cleared here, but only the Connected flag is used to match by client
                    // id, so a real client id of zero still works while connected.
                    slot.ClientId = 0;
                    slot.ReservedUntil = nowSeconds + _reconnectWindowSeconds;
                    return slot;
                }
            }

            return null;
        }

        /// <summary>
        /// Releases disconnected slots whose window has expired. Returns the count released.
        /// The session owner is handed on if the slot being released held it.
        /// </summary>
        public int ExpireReservations(double nowSeconds)
        {
            // Keys are collected first because removing from the dictionary while enumerating it
            // would throw.
            List<string> expired = null;
            foreach (var kvp in _slots)
            {
                var slot = kvp.Value;
                // ReservedUntil > 0 skips connected seats, which are zeroed. Example: disconnect
                // at 100s with a 60s window expires at 160s; a sweep at 160.0 releases it.
                if (!slot.Connected && slot.ReservedUntil > 0 && nowSeconds >= slot.ReservedUntil)
                {
                    (expired ??= new List<string>()).Add(kvp.Key);
                }
            }

            if (expired == null)
            {
                return 0;
            }

            foreach (var playerId in expired)
            {
                _slots.Remove(playerId);

                // When a disconnected owner expires, ownership goes to a connected player. If none
                // is connected it stays null until the next MarkConnected.
                if (OwnerPlayerId == playerId)
                {
                    OwnerPlayerId = null;
                    PromoteNewOwner();
                }
            }

            return expired.Count;
        }

        private void PromoteNewOwner()
        {
            // Picks the first connected slot in dictionary order, which is not guaranteed to be
            // join order.
            foreach (var slot in _slots.Values)
            {
                if (slot.Connected)
                {
                    slot.IsSessionOwner = true;
                    OwnerPlayerId = slot.PlayerId;
                    return;
                }
            }
        }

        public bool TryGetByClientId(ulong clientId, out Slot slot) {
            foreach (var s in _slots.Values) {
                if (s.Connected && s.ClientId == clientId) {
                    slot = s;
                    return true;
                }
            }
            slot = null;
            return false;
        }

        public bool TryGetByPlayerId(string playerId, out Slot slot) {
            // A null id is looked up as empty. TryReserve refuses empty ids, so this returns
            // false.
            return _slots.TryGetValue(playerId ?? string.Empty, out slot);
        }

        public void Clear() {
            _slots.Clear();
            OwnerPlayerId = null;
        }
    }
}
