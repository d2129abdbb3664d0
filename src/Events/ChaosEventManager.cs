using System;
using System.Collections.Generic;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Guests;
using HotelTogether.Hotel;
using HotelTogether.Progression;
using HotelTogether.Requests;
using HotelTogether.Rooms;
using HotelTogether.Shift;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Events
{
    /// <summary>
    /// Server-authoritative chaos conductor.
    ///
    /// Each event lands a concrete consequence in the loop. A water leak breaks a sink and
    /// creates a repair job, and a health inspection pays or fines based on what is dirty
    /// *right then*. The conductor:
    ///
    ///   - draws events from the <see cref="GameContent.ChaosEvents"/> table by weighted random,
    ///   - applies per-event cooldowns so the same disaster cannot repeat back to back,
    ///   - scales the interval between events per shift and
    ///   - respects the upgrade <see cref="UpgradeEffect.EventResistance"/> modifier.
    ///
    /// Power outage / fire alarm / health inspection are sustained states (with an end time);
    /// everything else is a one-shot.
    /// </summary>
    public partial class ChaosEventManager : NetworkBehaviour
    {
        public static ChaosEventManager Instance { get; private set; }

        // ----------------------------------------------------------- network state

        public readonly NetworkVariable<ChaosEventType> ActiveEvent =
            new NetworkVariable<ChaosEventType>(ChaosEventType.None);

        /// <summary>Server time (seconds) at which the active event ends; 0 means it does not time out.</summary>
        public readonly NetworkVariable<double> EventEndTime =
            new NetworkVariable<double>(0d);

        /// <summary>Mirrors the power state for late joiners (the hotel lighting reads it).</summary>
        public readonly NetworkVariable<bool> PowerOn = new NetworkVariable<bool>(true);

        // --------------------------------------------------------------- scene refs

        [Header("Scene references")]
        public Repairable ElectricalBox;
        public Repairable FireAlarmPanel;
        /// <summary>Where the trash overflow dumps its bags.</summary>
        [Tooltip("Where the trash overflow dumps its bags.")]
        public Transform TrashOverflowPoint;

        public event Action<ChaosEventType> EventStarted;
        public event Action<ChaosEventType> EventEnded;

        private readonly Dictionary<ChaosEventType, double> _cooldowns = new Dictionary<ChaosEventType, double>();

        private float _nextEventTimer;
        private bool _inspectionActive;

        // ------------------------------------------------------------------ lifecycle

        private void Awake()
        {
            Instance = this;
        }

        public override void OnDestroy()
        {
            // The static is cleared only if it still points at this object, so a newer instance is
            // left in place.
            if (Instance == this)
            {
                Instance = null;
            }

            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            // The current value is applied directly as well as subscribed to, so a client joining
            // mid-outage gets dark lighting without waiting for a change.
            PowerOn.OnValueChanged += HandlePowerChanged;
            HotelLighting.Instance?.SetPowered(PowerOn.Value);

            if (IsServer)
            {
                BalanceConfig balance = GameContent.BalanceOrNull;
                // Only the server runs the event timer; clients just mirror the network variables.
                _nextEventTimer = balance != null ? balance.FirstEventDelay : 75f;
            }
        }

        public override void OnNetworkDespawn()
        {
            PowerOn.OnValueChanged -= HandlePowerChanged;
        }

        private void HandlePowerChanged(bool previous, bool current)
        {
            HotelLighting.Instance?.SetPowered(current);
        }

        private void Update()
        {
            if (!IsServer || !IsSpawned)
            {
                return;
            }

            ShiftManager shift = ShiftManager.Instance;
            if (shift == null || !shift.GuestsAllowed)
            {
                return;
            }

            // The active event is ticked before the timer, so an event ending this frame frees the
            // slot for a roll in the same frame.
            TickActiveEvent();

            // The timer only counts down while guests are allowed. It is re-armed before the roll,
            // so a roll that fires nothing still waits a full interval.
            _nextEventTimer -= Time.deltaTime;
            if (_nextEventTimer <= 0f)
            {
                _nextEventTimer = ComputeEventInterval();
                ServerTriggerRandomEvent();
            }
        }

        /// <summary>
        /// Time until the next event, after scaling per shift and applying upgrades.
        /// </summary>
        private float ComputeEventInterval()
        {
            BalanceConfig balance = GameContent.BalanceOrNull;
            if (balance == null)
            {
                return 90f;
            }

            int shiftNumber = ShiftManager.Instance != null ? ShiftManager.Instance.ShiftNumber.Value : 1;

            // Worked example with base 90, jitter 0, per-shift 0.9, shift 3, resistance multiplier
            // 1.2 and day multiplier 1: 90 × 0.81 × 1.2 = 87.48 s. Jitter can push the sum low or
            // negative, so the final floor at MinEventInterval is what keeps the interval
            // positive.
            float interval = balance.EventIntervalSeconds +
                             UnityEngine.Random.Range(-balance.EventIntervalJitter, balance.EventIntervalJitter);
            // The exponent is never below 0, so shift 1 (or a lower value) uses a factor of 1.
            // Each later shift multiplies the interval by EventIntervalPerShift once more.
            interval *= Mathf.Pow(balance.EventIntervalPerShift, Mathf.Max(0, shiftNumber - 1));
            interval *= UpgradeManager.Multiplier(UpgradeEffect.EventResistance);
            if (ShiftManager.Instance != null)
            {
                interval *= ShiftCampaign.EventIntervalMultiplier(ShiftManager.Instance.CurrentDay.Value);
            }

            return Mathf.Max(balance.MinEventInterval, interval);
        }

        // ---------------------------------------------------------------- active events

        private void TickActiveEvent()
        {
            if (ActiveEvent.Value == ChaosEventType.None)
            {
                return;
            }

            // An outage or alarm ends early as soon as players repair its box or panel. This check
            // runs before the timeout check.
            switch (ActiveEvent.Value)
            {
                case ChaosEventType.PowerOutage:
                    if (ElectricalBox != null && !ElectricalBox.Broken.Value)
                    {
                        ServerEndActiveEvent();
                        return;
                    }
                    break;
                case ChaosEventType.FireAlarm:
                    if (FireAlarmPanel != null && !FireAlarmPanel.Broken.Value)
                    {
                        ServerEndActiveEvent();
                        return;
                    }
                    break;
            }

            // EventEndTime is server time in seconds. A value of 0 means no timeout applies.
            if (EventEndTime.Value > 0d)
            {
                if (NetworkManager.ServerTime.Time >= EventEndTime.Value)
                {
                    ServerEndActiveEvent();
                }
            }
        }

        /// <summary>
        /// Rolls the random table (by weight) and fires whichever event passes its cooldown and
        /// minimum-shift gate. If everything is on cooldown the roll simply does nothing.
        /// </summary>
        public void ServerTriggerRandomEvent()
        {
            if (!IsServer || ActiveEvent.Value != ChaosEventType.None)
            {
                return;
            }

            GameContent content = GameContent.Instance;
            if (content == null || content.ChaosEvents.Length == 0)
            {
                return;
            }

            int shiftNumber = ShiftManager.Instance != null ? ShiftManager.Instance.ShiftNumber.Value : 1;
            double now = NetworkManager.ServerTime.Time;

            // Both passes use the same shiftNumber and now, so eligibility and the weight total
            // match between them.
            float totalWeight = 0f;
            for (int i = 0; i < content.ChaosEvents.Length; i++)
            {
                if (IsEligible(content.ChaosEvents[i], shiftNumber, now))
                {
                    totalWeight += Mathf.Max(0f, content.ChaosEvents[i].Weight);
                }
            }

            if (totalWeight <= 0f)
            {
                return;
            }

            // Example with eligible weights 1 and 3: the total is 4. A roll of 2.5 leaves 1.5
            // after the first entry and -1.5 after the second, so the second fires. If the picked
            // event fails to start, no other candidate is tried.
            float roll = UnityEngine.Random.value * totalWeight;
            for (int i = 0; i < content.ChaosEvents.Length; i++)
            {
                ChaosEventDefinition candidate = content.ChaosEvents[i];
                if (!IsEligible(candidate, shiftNumber, now))
                {
                    continue;
                }

                roll -= Mathf.Max(0f, candidate.Weight);
                if (roll <= 0f)
                {
                    ServerTriggerEvent(candidate.Type);
                    return;
                }
            }
        }

        private bool IsEligible(ChaosEventDefinition definition, int shiftNumber, double now)
        {
            if (definition == null || definition.Weight <= 0f || definition.MinShift > shiftNumber)
            {
                return false;
            }

            // The stored cooldown is an absolute server time at which the event becomes ready. An
            // event with no entry has never fired and is ready.
            return !_cooldowns.TryGetValue(definition.Type, out double ready) || now >= ready;
        }

        /// <summary>
        /// Fires a specific event. Returns false (does nothing) if that event is unavailable right
        /// now — e.g. a scene reference is missing or there is nothing to act on.
        /// </summary>
        public bool ServerTriggerEvent(ChaosEventType type)
        {
            if (!IsServer || type == ChaosEventType.None)
            {
                return false;
            }

            GameContent content = GameContent.Instance;
            ChaosEventDefinition definition = content != null ? content.GetEvent(type) : null;
            double now = NetworkManager.ServerTime.Time;
            float duration = definition != null ? definition.DurationSeconds : 45f;

            bool triggered;
            switch (type)
            {
                case ChaosEventType.WaterLeak:
                    triggered = ServerStartWaterLeak();
                    // Events with duration 0 are one-shots. They never set ActiveEvent, so they do
                    // not block later rolls, and they never get an end call.
                    duration = 0f;
                    break;
                case ChaosEventType.PowerOutage:
                    triggered = ServerStartPowerOutage();
                    break;
                case ChaosEventType.FireAlarm:
                    triggered = ServerStartFireAlarm();
                    break;
                case ChaosEventType.TouristGroup:
                    // The event counts as triggered only if at least one guest actually spawned.
                    triggered = GuestSpawner.Instance != null && GuestSpawner.Instance.ServerSpawnGroup(3, -1) > 0;
                    duration = 0f;
                    break;
                case ChaosEventType.VipArrival:
                    triggered = ServerSpawnVip();
                    duration = 0f;
                    break;
                case ChaosEventType.TrashOverflow:
                    triggered = ServerStartTrashOverflow();
                    duration = 0f;
                    break;
                case ChaosEventType.MassTowelRequest:
                    triggered = ServerStartMassTowelRequest();
                    duration = 0f;
                    break;
                case ChaosEventType.HealthInspection:
                    triggered = ServerStartInspection();
                    break;
                default:
                    triggered = false;
                    break;
            }

            // A failed start sets no cooldown and sends no announcement, so the same event stays
            // eligible on the next roll.
            if (!triggered)
            {
                return false;
            }

            // Without a definition there is no cooldown, and such an event can repeat on
            // consecutive rolls.
            if (definition != null)
            {
                _cooldowns[type] = now + definition.CooldownSeconds;
            }

            // Only a positive duration makes an event sustained. While it is active,
            // ServerTriggerRandomEvent refuses to roll, so at most one sustained event runs at a
            // time.
            if (duration > 0f)
            {
                ActiveEvent.Value = type;
                EventEndTime.Value = now + duration;
            }

            // One-shots are announced as started too, but never get a matching end announcement.
            AnnounceRpc(type, true);
            return true;
        }

        public void ServerEndActiveEvent()
        {
            if (!IsServer)
            {
                return;
            }

            ChaosEventType ended = ActiveEvent.Value;
            if (ended == ChaosEventType.None)
            {
                return;
            }

            switch (ended)
            {
                // On timeout the box is repaired for the players, so power and the box never
                // disagree once the outage is over.
                case ChaosEventType.PowerOutage:
                    PowerOn.Value = true;
                    ElectricalBox?.ServerRepairImmediately();
                    break;
                case ChaosEventType.FireAlarm:
                    FireAlarmPanel?.ServerRepairImmediately();
                    break;
                case ChaosEventType.HealthInspection:
                    ServerFinishInspection();
                    break;
            }

            ActiveEvent.Value = ChaosEventType.None;
            EventEndTime.Value = 0d;
            AnnounceRpc(ended, false);
        }

        /// <summary>Wipes sustained events and cooldowns ready for the next shift. Server only.</summary>
        public void ServerResetForShift()
        {
            if (!IsServer)
            {
                return;
            }

            // This must run before _inspectionActive is cleared. Ending a running inspection here
            // settles its pay-off or fine; if the flag were cleared first, ServerFinishInspection
            // would return early and skip it.
            ServerEndActiveEvent();
            _cooldowns.Clear();
            _inspectionActive = false;
            // Power is forced back on even when no outage was active, so a shift never starts
            // dark.
            PowerOn.Value = true;

            BalanceConfig balance = GameContent.BalanceOrNull;
            _nextEventTimer = balance != null ? balance.FirstEventDelay : 75f;
        }

        // ------------------------------------------------------------ individual events

        /// <summary>
        /// A pipe bursts in a random room's bathroom: the sink breaks (a maintenance job) and a
        /// water leak spawns under it.
        /// </summary>
        private bool ServerStartWaterLeak()
        {
            RoomRegistry rooms = RoomRegistry.Instance;
            HotelPrefabs prefabs = HotelPrefabs.Instance;
            if (rooms == null || prefabs == null || prefabs.WaterLeakPrefab == null)
            {
                return false;
            }

            // Pick a room whose sink is not already broken.
            HotelRoom room = null;
            // At most 6 random picks are tried. The leak can fail even when some room still has a
            // working sink.
            for (int attempt = 0; attempt < 6 && room == null; attempt++)
            {
                HotelRoom candidate = rooms.ServerPickRandomRoom(false);
                if (candidate != null && candidate.Sink != null && !candidate.Sink.Broken.Value)
                {
                    room = candidate;
                }
            }

            if (room == null)
            {
                return false;
            }

            room.Sink.ServerBreak();

            Vector3 spawnPoint = room.BathroomPoint != null ? room.BathroomPoint.position : room.transform.position;
            GameObject leakObject = Instantiate(prefabs.WaterLeakPrefab, spawnPoint, Quaternion.identity);
            NetworkObject networkObject = leakObject.GetComponent<NetworkObject>();
            WaterLeak leak = leakObject.GetComponent<WaterLeak>();

            if (networkObject == null || leak == null)
            {
                GameLog.Error("[Event] Water leak prefab is missing NetworkObject or WaterLeak.", this);
                Destroy(leakObject);
                return false;
            }

            // The room index is a server NetworkVariable write, so it goes after Spawn (IsServer is
            // false until then), as HotelRoom does for request props.
            networkObject.Spawn(true);
            leak.ServerInitialise(room.RoomIndex);

            // A sink-repair request for the room, so the leak has immediate consequences.
            RequestDefinition sinkRepair = GameContent.Instance?.GetRequest(RequestType.RepairSink);
            if (sinkRepair != null)
            {
                RequestManager.Instance?.ServerCreateRequest(sinkRepair, room.RoomIndex, room.Occupant);
            }

            return true;
        }

        private bool ServerStartPowerOutage()
        {
            if (ElectricalBox == null)
            {
                return false;
            }

            PowerOn.Value = false;
            ElectricalBox.ServerBreak();
            return true;
        }

        private bool ServerStartFireAlarm()
        {
            if (FireAlarmPanel == null)
            {
                return false;
            }

            FireAlarmPanel.ServerBreak();
            return true;
        }

        /// <summary>Spawns a guest of the first VIP archetype.</summary>
        private bool ServerSpawnVip()
        {
            GameContent content = GameContent.Instance;
            GuestSpawner spawner = GuestSpawner.Instance;
            if (content == null || spawner == null)
            {
                return false;
            }

            // The first archetype flagged IsVip, in array order, is used. The spawner receives its
            // index.
            for (int i = 0; i < content.GuestArchetypes.Length; i++)
            {
                if (content.GuestArchetypes[i] != null && content.GuestArchetypes[i].IsVip)
                {
                    return spawner.ServerSpawnGuest(i) != null;
                }
            }

            return false;
        }

        /// <summary>
        /// The bins have filled up early. A few bags land at the trash-overflow point and a couple
        /// of rooms collect rubbish.
        /// </summary>
        private bool ServerStartTrashOverflow()
        {
            HotelPrefabs prefabs = HotelPrefabs.Instance;
            if (prefabs == null || prefabs.TrashBagPrefab == null || TrashOverflowPoint == null)
            {
                return false;
            }

            const int bags = 3;
            for (int i = 0; i < bags; i++)
            {
                // Heights of 0.4, 0.5 and 0.6 stack the three bags so they do not spawn inside
                // each other.
                Vector3 offset = new Vector3(
                    UnityEngine.Random.Range(-1.2f, 1.2f), 0.4f + i * 0.1f,
                    UnityEngine.Random.Range(-1.2f, 1.2f));

                GameObject bagObject = Instantiate(prefabs.TrashBagPrefab,
                    TrashOverflowPoint.position + offset,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));

                NetworkObject networkObject = bagObject.GetComponent<NetworkObject>();
                // A bag without a NetworkObject is destroyed and skipped, and the event still
                // counts as triggered.
                if (networkObject == null)
                {
                    Destroy(bagObject);
                    continue;
                }

                networkObject.Spawn(true);
            }

            // A couple of rooms pick up rubbish on top of it.
            RoomRegistry rooms = RoomRegistry.Instance;
            if (rooms != null)
            {
                // Two independent picks can land on the same room twice, and a null pick adds no
                // mess.
                for (int i = 0; i < 2; i++)
                {
                    rooms.ServerPickRandomRoom(false)?.ServerAddMess(22f);
                }
            }

            return true;
        }

        /// <summary>
        /// Every occupied room asks for fresh towels at once: each room gets its own request.
        /// </summary>
        private bool ServerStartMassTowelRequest()
        {
            RequestManager requests = RequestManager.Instance;
            RoomRegistry rooms = RoomRegistry.Instance;
            RequestDefinition towels = GameContent.Instance?.GetRequest(RequestType.Towel);
            if (requests == null || rooms == null || towels == null)
            {
                return false;
            }

            int placed = 0;
            IReadOnlyList<HotelRoom> roomList = rooms.Rooms;
            for (int i = 0; i < roomList.Count; i++)
            {
                HotelRoom room = roomList[i];
                // Only occupied rooms get a request. Placed counts only the requests that were
                // actually created.
                if (room != null && room.Occupant != null &&
                    requests.ServerCreateRequest(towels, room.RoomIndex, room.Occupant))
                {
                    placed++;
                }
            }

            // No request placed, so there is nothing to announce.
            return placed > 0;
        }

        private bool ServerStartInspection()
        {
            _inspectionActive = true;
            return true;
        }

        /// <summary>
        /// The inspector leaves: a clean hotel pays a bonus, a dirty one gets a fine that scales
        /// with how many rooms are messy *right now* — so cleaning before it ends is the play.
        /// </summary>
        private void ServerFinishInspection()
        {
            // This guard makes the inspection pay out at most once per start.
            if (!_inspectionActive)
            {
                return;
            }

            _inspectionActive = false;

            RoomRegistry rooms = RoomRegistry.Instance;
            HotelEconomy economy = HotelEconomy.Instance;
            if (rooms == null || economy == null)
            {
                return;
            }

            // Example: 0 dirty rooms gives +150 money and +6 reputation. 3 dirty rooms gives -120
            // money and -12 reputation.
            int dirtyRooms = rooms.CountRooms(RoomState.Dirty);
            if (dirtyRooms == 0)
            {
                economy.ServerAddMoney(150, "passed the health inspection", MoneyKind.Revenue);
                economy.ServerAddReputation(6f, "health inspection");
            }
            else
            {
                economy.ServerAddMoney(-40 * dirtyRooms, "failed the health inspection", MoneyKind.Penalty);
                economy.ServerAddReputation(-4f * dirtyRooms, "health inspection");
            }
        }

        /// <summary>True while a health inspection is running (it decides its pay-off at the end).</summary>
        public bool IsInspectionActive => _inspectionActive;
    }
}
