/*
 * Runs each guest as a server-driven state machine. ServerTick, called per frame, dispatches on
 * the replicated State. Walking states consume _path, a list of steps built fresh by each
 * transition (spawn, ServerCheckIn, ServerCheckOut, ServerLeave). The queue state drains patience
 * until the guest either is checked in or walks out. The stay state counts down to checkout,
 * firing requests along the way. ServerSetArchetype must come before Spawn, and ServerCheckIn
 * needs a room. _room stays set from check-in onward and decides door handling and the exit route.
 * Money, tips and reputation flow to HotelEconomy at checkout or walk-out.
 */
using System.Collections.Generic;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Progression;
using HotelTogether.Requests;
using HotelTogether.Rooms;
using HotelTogether.Shift;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Guests
{
    /// <summary>
    /// One hotel guest. The server walks it along the waypoints through its visit (queue, check-in,
    /// stay with requests, checkout, exit); clients only read the replicated state.
    /// </summary>
    public class Guest : NetworkBehaviour
    {
        [Header("Movement")]
        public float WalkSpeed = 2.2f;

        /// <summary>
        /// Holds an index into GameContent.GuestArchetypes. Each peer resolves it against its own
        /// loaded content in Archetype.
        /// </summary>
        public readonly NetworkVariable<int> ArchetypeIndex = new NetworkVariable<int>(0);
        public readonly NetworkVariable<GuestState> State = new NetworkVariable<GuestState>(GuestState.Entering);
        /// <summary>
        /// The initial 70 matches the StartingSatisfaction fallback. The server rewrites it on
        /// spawn either way.
        /// </summary>
        public readonly NetworkVariable<float> Satisfaction = new NetworkVariable<float>(70f);
        /// <summary>
        /// Runs from 1 down to 0 while the guest is in the queue states. It is written only by
        /// ServerTickQueue and spawn.
        /// </summary>
        public readonly NetworkVariable<float> Patience01 = new NetworkVariable<float>(1f);
        private readonly NetworkVariable<FixedString32Bytes> _guestName = new NetworkVariable<FixedString32Bytes>();

        private struct Step
        {
            public Vector3 Position;
            /// <summary>
            /// A null Door leaves the door alone.
            /// </summary>
            public bool? Door; // opens or closes the room door on arrival
        }

        /// <summary>
        /// Consumed from the front by ServerWalk. Each state transition clears it before adding the
        /// new route, so old steps never leak into a new leg.
        /// </summary>
        private readonly List<Step> _path = new List<Step>();
        /// <summary>
        /// Null until ServerCheckIn. ServerLeave uses it to decide whether the route starts at the
        /// hallway door, and ServerWalk only drives a door once it is set.
        /// </summary>
        private HotelRoom _room;
        private float _stayTimer;
        private float _requestTimer;

        public string GuestName => _guestName.Value.ToString();
        /// <summary>
        /// Counts the walk to the queue slot as queueing, so patience drains before the guest
        /// reaches the slot.
        /// </summary>
        public bool IsQueueing => State.Value == GuestState.WalkingToReception || State.Value == GuestState.WaitingForCheckIn;
        public bool IsWaitingForCheckIn => State.Value == GuestState.WaitingForCheckIn;
        public bool IsStaying => State.Value == GuestState.StayingInRoom;
        public float MessMultiplier => Archetype != null ? Archetype.MessMultiplier : 1f;

        /// <summary>Null without content or for an index outside the archetype table.</summary>
        public GuestArchetype Archetype
        {
            get
            {
                GameContent content = GameContent.Instance;
                int index = ArchetypeIndex.Value;
                return content != null && index >= 0 && index < content.GuestArchetypes.Length
                    ? content.GuestArchetypes[index]
                    : null;
            }
        }

        /// <summary>
        /// Day and ShiftNumber fall back to Normal and shift 1 when no ShiftManager exists.
        /// </summary>
        private static DayModifier Day => ShiftManager.Instance != null ? ShiftManager.Instance.CurrentDay.Value : DayModifier.Normal;
        private static int ShiftNumber => ShiftManager.Instance != null ? ShiftManager.Instance.ShiftNumber.Value : 1;

        /// <summary>
        /// Called before Spawn, while IsServer still reads false, so the write is not guarded: it
        /// becomes the variable's spawn value.
        /// </summary>
        public void ServerSetArchetype(int archetypeIndex) => ArchetypeIndex.Value = archetypeIndex;

        public override void OnNetworkSpawn()
        {
            // Only the server initialises state. Clients receive these values through the network
            // variables.
            if (!IsServer) return;
            BalanceConfig balance = GameContent.BalanceOrNull;
            _guestName.Value = new FixedString32Bytes(GuestNames.Random());
            Satisfaction.Value = balance != null ? balance.StartingSatisfaction : 70f;
            Patience01.Value = 1f;
            State.Value = GuestState.Entering;
            _path.Clear();
            // If no waypoints exist, the path stays empty. The next ServerWalk then returns true
            // at once, and the guest goes straight to WalkingToReception.
            AddStep(HotelWaypoints.Instance != null ? HotelWaypoints.Instance.EntranceInside : null);
        }

        /// <summary>Server only; GuestSpawner calls it once per frame.</summary>
        public void ServerTick(float deltaTime)
        {
            // Any state without a case here does nothing on a tick.
            switch (State.Value)
            {
                case GuestState.Entering:
                    if (ServerWalk(deltaTime)) State.Value = GuestState.WalkingToReception;
                    break;
                case GuestState.WalkingToReception:
                case GuestState.WaitingForCheckIn:
                    ServerTickQueue(deltaTime);
                    break;
                case GuestState.WalkingToRoom:
                    if (ServerWalk(deltaTime)) ServerBeginStay();
                    break;
                case GuestState.StayingInRoom:
                    ServerTickStay(deltaTime);
                    break;
                case GuestState.CheckingOut:
                    if (ServerWalk(deltaTime)) ServerLeave();
                    break;
                case GuestState.Leaving:
                    // The guest is despawned and destroyed once the exit route is done.
                    if (ServerWalk(deltaTime)) NetworkObject.Despawn(true);
                    break;
            }
        }

        // ---------------------------------------------------------------
        //  Queue
        // ---------------------------------------------------------------

        private void ServerTickQueue(float deltaTime)
        {
            // The slot is recomputed every tick, so the line moves up as guests ahead leave it.
            HotelWaypoints waypoints = HotelWaypoints.Instance;
            // Without a spawner, every guest uses slot 0.
            int position = GuestSpawner.Instance != null ? GuestSpawner.Instance.ServerGetQueuePosition(this) : 0;
            Vector3 slot = waypoints != null ? waypoints.GetQueueSlot(position) : transform.position;
            // Switching to WaitingForCheckIn happens only on the first arrival. After that the
            // guest just keeps tracking its slot.
            if (MoveTo(slot, deltaTime) && State.Value == GuestState.WalkingToReception)
                State.Value = GuestState.WaitingForCheckIn;

            BalanceConfig balance = GameContent.BalanceOrNull;
            GuestArchetype archetype = Archetype;
            // Example: 60 s × 1.5 patience multiplier × 1 × 1 gives 90 s. At 0.02 s per tick,
            // Patience01 falls by about 0.00022 per tick and empties after 90 s.
            float seconds = (balance != null ? balance.QueuePatienceSeconds : 60f)
                            * (archetype != null ? archetype.PatienceMultiplier : 1f)
                            * ShiftCampaign.PatienceMultiplier(Day)
                            * UpgradeManager.Multiplier(UpgradeEffect.GuestPatience);
            // Mathf.Max(1f, seconds) keeps a zero or negative product from dividing by zero or
            // raising patience. The outer Max keeps the value at or above 0.
            Patience01.Value = Mathf.Max(0f, Patience01.Value - deltaTime / Mathf.Max(1f, seconds));
            if (Patience01.Value > 0f) return;

            // Out of patience: the guest walks out, counts as lost and costs reputation.
            HotelEconomy economy = HotelEconomy.Instance;
            economy?.ServerRecordGuestLost();
            economy?.ServerAddReputation(-(balance != null ? balance.WalkoutReputationPenalty : 2f), "guest walked out");
            // A walk-out leaves satisfaction at 0.
            Satisfaction.Value = 0f;
            // _room is still null here, so the exit route skips the hallway door.
            ServerLeave();
        }

        public int ServerEstimatePayment()
        {
            BalanceConfig balance = GameContent.BalanceOrNull;
            GuestArchetype archetype = Archetype;
            // Example: 40 × 1.5 payment multiplier × 1 gives 60. That is rounded to an int, then
            // GameMath.ComputeRoomPayment combines it with current satisfaction and the bonus
            // share.
            float price = (balance != null ? balance.BaseRoomPayment : 40)
                          * (archetype != null ? archetype.PaymentMultiplier : 1f)
                          * UpgradeManager.Multiplier(UpgradeEffect.RoomRevenue);
            return GameMath.ComputeRoomPayment(Mathf.RoundToInt(price), Satisfaction.Value,
                balance != null ? balance.PaymentSatisfactionBonus : 0.5f);
        }

        /// <summary>Called after RoomRegistry.ServerAssignAvailableRoom made this guest the occupant.</summary>
        public void ServerCheckIn(HotelRoom room)
        {
            // Without a room, the guest stays in the queue state untouched.
            if (!IsServer || room == null) return;
            _room = room;
            State.Value = GuestState.WalkingToRoom;
            _path.Clear();
            // The route leads to the hallway door, then the room's hall point. The door opens on
            // reaching it and closes once the guest is inside.
            AddStep(HotelWaypoints.Instance != null ? HotelWaypoints.Instance.LobbyToHallwayDoor : null);
            AddStep(room.HallPoint);
            AddStep(room.DoorPoint, true);
            AddStep(room.InsidePoint, false);
        }

        // ---------------------------------------------------------------
        //  Stay
        // ---------------------------------------------------------------

        private void ServerBeginStay()
        {
            BalanceConfig balance = GameContent.BalanceOrNull;
            State.Value = GuestState.StayingInRoom;
            // The stay length is drawn once per stay. It is 60 s without balance.
            _stayTimer = balance != null ? Random.Range(balance.StayMinSeconds, balance.StayMaxSeconds) : 60f;
            // The first request comes one full interval after arriving, not immediately.
            _requestTimer = NextRequestDelay(balance);
        }

        /// <summary>
        /// The float Random.Range is inclusive at both ends. It is 20 s without balance.
        /// </summary>
        private static float NextRequestDelay(BalanceConfig balance) =>
            balance != null ? Random.Range(balance.RequestIntervalMinSeconds, balance.RequestIntervalMaxSeconds) : 20f;

        private void ServerTickStay(float deltaTime)
        {
            _stayTimer -= deltaTime;
            // Checkout is checked first, so a request that falls due on the same tick as checkout
            // is never made.
            if (_stayTimer <= 0f)
            {
                ServerCheckOut();
                return;
            }

            _requestTimer -= deltaTime;
            if (_requestTimer > 0f) return;
            // The timer restarts before the request attempt, so a refused request still waits a
            // full interval before the next try.
            _requestTimer = NextRequestDelay(GameContent.BalanceOrNull);
            ServerMakeRequest();
        }

        private void ServerMakeRequest()
        {
            GameContent content = GameContent.Instance;
            RequestManager requests = RequestManager.Instance;
            // The shift number feeds the MinShift gate, so later shifts unlock more request types.
            RequestDefinition definition = content != null ? content.PickRequest(ShiftNumber) : null;
            // The side effect follows only a created request, so a room that already has one is
            // left alone.
            if (requests == null || definition == null || !requests.ServerCreateRequest(definition, _room.RoomIndex, this)) return;

            HotelPrefabs prefabs = HotelPrefabs.Instance;
            switch (definition.Type)
            {
                case RequestType.RepairSink:
                    // Breaks the room's sink so the repair request has a matching fault in the
                    // room.
                    _room.Sink?.ServerBreak();
                    break;
                case RequestType.RepairLight:
                    _room.RoomLight?.ServerBreak();
                    break;
                case RequestType.TrashPickup:
                    // Spawns a trash bag in the room for pickup.
                    if (prefabs != null) _room.ServerSpawnRequestProp(prefabs.TrashBagPrefab);
                    break;
                case RequestType.LostLuggage:
                    // Spawned through the room first, then moved away below.
                    var luggage = prefabs != null ? _room.ServerSpawnRequestProp(prefabs.LuggagePrefab) : null;
                    // The suitcase turns up at the lost-luggage spot, so someone has to fetch it.
                    HotelWaypoints waypoints = HotelWaypoints.Instance;
                    if (luggage != null && waypoints != null && waypoints.LostLuggageSpawn != null)
                        luggage.transform.position = waypoints.LostLuggageSpawn.position;
                    break;
            }
        }

        public void ServerChangeSatisfaction(float delta, string reason)
        {
            if (!IsServer) return;
            // The server applies delta through GameMath.ApplySatisfactionDelta, with the
            // SatisfactionBonus upgrade multiplier passed in.
            Satisfaction.Value = GameMath.ApplySatisfactionDelta(Satisfaction.Value, delta,
                UpgradeManager.Multiplier(UpgradeEffect.SatisfactionBonus));
        }

        // ---------------------------------------------------------------
        //  Checkout and leaving
        // ---------------------------------------------------------------

        private void ServerCheckOut()
        {
            // This is also reached from WalkingToRoom through ServerFinishStayEarly. _room is
            // already set there by ServerCheckIn.
            State.Value = GuestState.CheckingOut;
            _room.ServerReleaseGuest();
            // Clears the guest's requests so none outlive their room's occupant.
            RequestManager.Instance?.ServerClearRequestsForGuest(this);

            HotelEconomy economy = HotelEconomy.Instance;
            if (economy != null)
            {
                BalanceConfig balance = GameContent.BalanceOrNull;
                GuestArchetype archetype = Archetype;
                // Satisfaction is read once, so the tip and the served record use the same value.
                float satisfaction = Satisfaction.Value;
                // ServerEstimatePayment reads the same satisfaction again, so the charge matches
                // what an estimate would show.
                economy.ServerAddMoney(ServerEstimatePayment(), $"{_room.DisplayName} checkout", MoneyKind.Revenue);
                // Example: archetype 1.2 × day 1 × upgrade 1.5 gives a tip multiplier of 1.8,
                // passed with the threshold and max tip.
                int tip = GameMath.ComputeTip(satisfaction,
                    balance != null ? balance.TipThreshold : 60f,
                    balance != null ? balance.MaxTip : 12f,
                    (archetype != null ? archetype.TipMultiplier : 1f)
                    * ShiftCampaign.TipMultiplier(Day)
                    * UpgradeManager.Multiplier(UpgradeEffect.TipBonus));
                economy.ServerAddMoney(tip, $"Tip from {GuestName}", MoneyKind.Tip);
                economy.ServerRecordGuestServed(satisfaction);
                if (archetype != null && archetype.IsVip) economy.ServerRecordVipServed();
            }

            // The route goes to the door, opening it, then to the hall point, closing it.
            // ServerLeave then adds the route back to the exit.
            _path.Clear();
            AddStep(_room.DoorPoint, true);
            AddStep(_room.HallPoint, false);
        }

        private void ServerLeave()
        {
            State.Value = GuestState.Leaving;
            // Clears requests again because walk-outs and early leavers come here without passing
            // checkout.
            RequestManager.Instance?.ServerClearRequestsForGuest(this);
            HotelWaypoints waypoints = HotelWaypoints.Instance;
            _path.Clear();
            // Without waypoints the path stays empty, so the next Leaving tick despawns the guest
            // where it stands.
            if (waypoints == null) return;
            // Only guests who went to a room pass back through the hallway door.
            if (_room != null) AddStep(waypoints.LobbyToHallwayDoor);
            AddStep(waypoints.EntranceInside);
            AddStep(waypoints.Exit);
        }

        /// <summary>End of shift: guests in a room check out and pay now, the queue goes home.</summary>
        public void ServerFinishStayEarly()
        {
            if (!IsServer) return;
            // CheckingOut and Leaving guests are already heading out and keep their current route.
            switch (State.Value)
            {
                case GuestState.WalkingToRoom:
                case GuestState.StayingInRoom:
                    ServerCheckOut();
                    break;
                case GuestState.Entering:
                case GuestState.WalkingToReception:
                case GuestState.WaitingForCheckIn:
                    ServerLeave();
                    break;
            }
        }

        // ---------------------------------------------------------------
        //  Movement
        // ---------------------------------------------------------------

        private void AddStep(Transform point, bool? door = null)
        {
            // A missing point is skipped, so absent waypoints shorten the route rather than
            // stopping the guest.
            if (point != null) _path.Add(new Step { Position = point.position, Door = door });
        }

        /// <summary>Walks toward the next step; true once the path is done.</summary>
        private bool ServerWalk(float deltaTime)
        {
            // At most one step is completed per tick. Any door action happens when that step is
            // reached.
            if (_path.Count > 0 && MoveTo(_path[0].Position, deltaTime))
            {
                // Door actions need a room, so steps added before check-in never touch a door.
                if (_path[0].Door.HasValue && _room != null) _room.Door?.ServerSetOpen(_path[0].Door.Value);
                _path.RemoveAt(0);
            }
            // An empty path counts as done immediately.
            return _path.Count == 0;
        }

        private bool MoveTo(Vector3 target, float deltaTime)
        {
            Vector3 position = transform.position;
            Vector3 heading = new Vector3(target.x - position.x, 0f, target.z - position.z);
            // The guest turns only when the flat heading has length, so reaching the target keeps
            // the last facing. Height is ignored for facing, but MoveTowards moves in all three
            // axes.
            if (heading.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(heading);
            transform.position = Vector3.MoveTowards(position, target, WalkSpeed * deltaTime);
            // Exact equality works because Vector3.MoveTowards returns the target itself once it
            // is within one step.
            return transform.position == target;
        }
    }
}
