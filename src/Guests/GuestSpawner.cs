/*
 * Runs only on the server. Each frame it ticks every tracked guest, drops entries that are null or
 * no longer spawned, and then counts down a spawn timer. When the timer runs out, it is reset to
 * ComputeSpawnInterval and one guest is spawned if the list is below ComputeMaxGuests. Spawned
 * guests are appended to _guests, so the query methods read list order as arrival order. The reset
 * and despawn commands empty the list and restart the timer.
 */
using System.Collections.Generic;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Networking;
using HotelTogether.Shift;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Guests
{
    /// <summary>
    /// Server-side guest population director. Spawns guests on a pace driven by
    /// <see cref="BalanceConfig"/> (scaled by shift number, player count, reputation
    /// and campaign day), keeps the live guest list, and answers queries from other
    /// systems.
    /// </summary>
    public class GuestSpawner : NetworkBehaviour
    {
        public static GuestSpawner Instance { get; private set; }

        [Header("References")]
        public Transform SpawnPoint;

        [Header("Debug")]
        public bool SpawningEnabled = true;

        /// <summary>
        /// Guests in spawn order. Entries can go null or be despawned elsewhere and are pruned only
        /// in Update, so every query null-checks them.
        /// </summary>
        private readonly List<Guest> _guests = new List<Guest>();
        /// <summary>
        /// Seconds until the next spawn attempt. It starts at 0, so the first frame that allows
        /// guests tries to spawn right away unless ServerResetForShift has set it first.
        /// </summary>
        private float _spawnTimer;

        public int ActiveGuestCount => _guests.Count;
        public IReadOnlyList<Guest> Guests => _guests;

        private void Awake() => Instance = this;

        public override void OnDestroy()
        {
            // The static reference is cleared only if it still points to this component, so a
            // newer instance that registered in its own Awake is not wiped out.
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        private void Update()
        {
            // Clients return here. Guest ticking and spawning run only on the server, and only
            // once this object is network-spawned.
            if (!IsServer || !IsSpawned) return;

            float dt = Time.deltaTime;

            // Tick guests (removing despawned ones).
            for (int i = _guests.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt does not shift the next entry into an index
                // the loop has already passed.
                Guest g = _guests[i];
                if (g == null || !g.IsSpawned)
                {
                    _guests.RemoveAt(i);
                    continue;
                }
                g.ServerTick(dt);
            }

            TickSpawning(dt);
        }

        private void TickSpawning(float deltaTime)
        {
            ShiftManager shift = ShiftManager.Instance;
            if (!SpawningEnabled || shift == null || !shift.GuestsAllowed) return;

            _spawnTimer -= deltaTime;
            if (_spawnTimer > 0f) return;

            // The timer is reset before the cap check. When the hotel is full, the next try waits
            // a full interval instead of retrying every frame.
            _spawnTimer = ComputeSpawnInterval();
            if (_guests.Count >= ComputeMaxGuests()) return;

            ServerSpawnGuest();
        }

        // ---------------------------------------------------------------
        //  Pacing (data-driven)
        // ---------------------------------------------------------------

        public float ComputeSpawnInterval()
        {
            BalanceConfig balance = GameContent.BalanceOrNull;
            // Without a balance config, a fixed 15-second interval is used, and the player, shift
            // and reputation scaling is skipped.
            if (balance == null) return 15f;

            ShiftManager shift = ShiftManager.Instance;
            int shiftNumber = shift != null ? shift.ShiftNumber.Value : 1;
            int players = PlayerRegistry.Instance != null ? PlayerRegistry.Instance.ScalingPlayerCount : 1;

            float interval = balance.BaseSpawnInterval;
            interval *= BalanceConfig.ByPlayerCount(balance.IntervalByPlayerCount, players, 1f);
            // With IntervalPerShift 0.9, shift 3 gives 0.9^2 = 0.81. Shift 1 or lower clamps the
            // exponent to 0, which gives a factor of 1.
            interval *= Mathf.Pow(balance.IntervalPerShift, Mathf.Max(0, shiftNumber - 1));

            if (shift != null && shift.Phase.Value == ShiftPhase.Peak)
                interval *= balance.PeakIntervalMultiplier;

            float reputation = HotelEconomy.Instance != null ? HotelEconomy.Instance.Reputation.Value : 45f;
            // Mathf.Lerp clamps its t. Reputation 0 gives 1.15 (slower spawns), 100 or above gives
            // 0.8, and the fallback of 45 gives 1.15 - 0.35 * 0.45 = 0.9925.
            interval *= Mathf.Lerp(1.15f, 0.8f, reputation / 100f);

            if (shift != null)
                interval *= ShiftCampaign.SpawnIntervalMultiplier(shift.CurrentDay.Value);

            // All the multipliers combined can never push the interval below the configured
            // minimum.
            return Mathf.Max(balance.MinSpawnInterval, interval);
        }

        public int ComputeMaxGuests()
        {
            BalanceConfig balance = GameContent.BalanceOrNull;
            int players = PlayerRegistry.Instance != null ? PlayerRegistry.Instance.ScalingPlayerCount : 1;
            int baseMax = balance != null
                ? BalanceConfig.ByPlayerCount(balance.MaxGuestsByPlayerCount, players, 5)
                : 5;

            // Tie crowding to how much of the hotel is actually unlocked.
            int rooms = RoomRegistry.Instance != null ? RoomRegistry.Instance.CountUnlocked() : 6;
            // With a base limit of 8 and 4 unlocked rooms, the cap is min(8, 6) = 6. With no room
            // registry, 6 rooms are assumed, which allows up to 8.
            return Mathf.Min(baseMax, rooms + 2);
        }

        // ---------------------------------------------------------------
        //  Spawning
        // ---------------------------------------------------------------

        /// <summary>Spawns one guest. <paramref name="forcedArchetypeIndex"/> &lt; 0 picks by table weight.</summary>
        public Guest ServerSpawnGuest(int forcedArchetypeIndex = -1)
        {
            // Clients get null and nothing is instantiated.
            if (!IsServer) return null;

            HotelPrefabs prefabs = HotelPrefabs.Instance;
            GameObject prefab = prefabs != null ? prefabs.GuestPrefab : null;
            if (prefab == null)
            {
                GameLog.Error("[Spawner] Guest prefab is not assigned; rebuild the hotel scene.", this);
                return null;
            }

            Vector3 pos = SpawnPoint != null ? SpawnPoint.position : transform.position;
            Quaternion rot = SpawnPoint != null ? SpawnPoint.rotation : Quaternion.identity;
            // A random offset of up to 0.8 on x and z keeps consecutive guests from appearing at
            // exactly the same point.
            pos += new Vector3(Random.Range(-0.8f, 0.8f), 0f, Random.Range(-0.8f, 0.8f));

            GameObject obj = Instantiate(prefab, pos, rot);
            NetworkObject networkObject = obj.GetComponent<NetworkObject>();
            Guest guest = obj.GetComponent<Guest>();
            if (networkObject == null || guest == null)
            {
                GameLog.Error("[Spawner] Guest prefab is missing NetworkObject or Guest.", this);
                // The instance was never network-spawned, so a plain local Destroy removes it.
                Destroy(obj);
                return null;
            }

            int archetype = forcedArchetypeIndex;
            if (archetype < 0)
            {
                GameContent content = GameContent.Instance;
                float reputation = HotelEconomy.Instance != null ? HotelEconomy.Instance.Reputation.Value : 45f;
                int shiftNumber = ShiftManager.Instance != null ? ShiftManager.Instance.ShiftNumber.Value : 1;
                // Picking depends on the current reputation and shift. Without GameContent,
                // archetype 0 is used.
                archetype = content != null ? content.PickArchetypeIndex(reputation, shiftNumber) : 0;
            }
            // The archetype is assigned before Spawn so it is already set when the network object
            // spawns. Spawn(true) marks the object to be destroyed with its scene.
            guest.ServerSetArchetype(archetype);
            networkObject.Spawn(true);

            _guests.Add(guest);
            return guest;
        }

        /// <summary>Spawns up to <paramref name="count"/> guests, capped a little above the guest limit.</summary>
        public int ServerSpawnGroup(int count, int forcedArchetypeIndex = -1)
        {
            int spawned = 0;
            // The group cap sits two above the normal limit. For example, a limit of 6 stops the
            // group at 8 guests. Failed spawns still use up iterations of count.
            int total = ComputeMaxGuests() + 2;
            for (int i = 0; i < count && _guests.Count < total; i++)
            {
                if (ServerSpawnGuest(forcedArchetypeIndex) != null) spawned++;
            }
            return spawned;
        }

        // ---------------------------------------------------------------
        //  Queries
        // ---------------------------------------------------------------

        /// <summary>The first guest in the list waiting for check-in, or null.</summary>
        public Guest ServerGetNextWaitingGuest()
        {
            for (int i = 0; i < _guests.Count; i++)
                if (_guests[i] != null && _guests[i].IsWaitingForCheckIn) return _guests[i];
            return null;
        }

        /// <summary>0-based queue position for a guest (0 = front of queue).</summary>
        public int ServerGetQueuePosition(Guest guest)
        {
            // Counts the queueing guests listed before the given one. The given guest does not
            // need to be queueing itself. If it is not in the list, the total queueing count is
            // returned.
            int position = 0;
            for (int i = 0; i < _guests.Count; i++)
            {
                Guest g = _guests[i];
                if (g == guest) return position;
                if (g != null && g.IsQueueing) position++;
            }
            return position;
        }

        public int ServerCountQueueing()
        {
            int count = 0;
            for (int i = 0; i < _guests.Count; i++)
                if (_guests[i] != null && _guests[i].IsQueueing) count++;
            return count;
        }

        public Guest ServerGetRandomStayingGuest()
        {
            List<Guest> staying = new List<Guest>();
            for (int i = 0; i < _guests.Count; i++)
                if (_guests[i] != null && _guests[i].IsStaying) staying.Add(_guests[i]);
            // The integer overload of Random.Range excludes its upper bound, so the index is
            // always valid.
            return staying.Count == 0 ? null : staying[Random.Range(0, staying.Count)];
        }

        // ---------------------------------------------------------------
        //  Commands
        // ---------------------------------------------------------------

        public void ServerResetForShift()
        {
            if (!IsServer) return;
            // Guests are despawned first, so the shift starts with an empty list and re-enables
            // spawning even if it was toggled off.
            ServerDespawnAllGuests();
            _spawnTimer = 3f; // brief grace before the first guests of the shift
            SpawningEnabled = true;
        }

        public void ServerSendEveryoneHome()
        {
            if (!IsServer) return;
            // Guests are only told to finish early and are not removed here. Update prunes them
            // once they stop being spawned.
            for (int i = _guests.Count - 1; i >= 0; i--)
                _guests[i]?.ServerFinishStayEarly();
        }

        public void ServerDespawnAllGuests()
        {
            if (!IsServer) return;
            for (int i = _guests.Count - 1; i >= 0; i--)
            {
                Guest g = _guests[i];
                // Only guests that are still spawned are despawned. The list is cleared afterwards
                // either way.
                if (g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned)
                    g.NetworkObject.Despawn(true);
            }
            _guests.Clear();
        }

        public void ServerToggleSpawning()
        {
            // Calls on clients are ignored.
            if (IsServer) SpawningEnabled = !SpawningEnabled;
        }
    }
}
