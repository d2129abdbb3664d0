/*
 * Runs a networked hotel shift cycle and keeps its phase, shift number, deadline, objectives and
 * results in network variables that the server writes and every peer reads. On spawn the server
 * loads save data into the economy, upgrade and room singletons. Update then advances the timed
 * phases. When Closing expires it settles costs, bonuses and reputation, saves, and posts a result
 * to the backend if one is enabled. The untimed phases move only through Request methods that send
 * server RPCs, and each RPC acts only for the host or a player the registry lets control the
 * session. Every peer hears phase changes through PhaseChanged, which is raised from the phase
 * variable's change callback.
 */
using System;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Events;
using HotelTogether.Guests;
using HotelTogether.Hotel;
using HotelTogether.Items;
using HotelTogether.Networking;
using HotelTogether.Progression;
using HotelTogether.Requests;
using HotelTogether.UI;
using HotelTogether.Backend;
using HotelTogether.Server;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Shift
{
    // Server-authoritative shift state machine:
    // Lobby → PreShift → Open → Peak → Closing → Results → Upgrades → PreShift → ...
    public class ShiftManager : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnNetworkSpawn, so it stays null until the object is spawned on this peer.
        /// </summary>
        public static ShiftManager Instance { get; private set; }
        /// <summary>
        /// Raised on server and clients alike, because the Phase change callback is hooked before
        /// the server-only early return in OnNetworkSpawn.
        /// </summary>
        public event Action<ShiftPhase> PhaseChanged;

        public readonly NetworkVariable<ShiftPhase> Phase = new NetworkVariable<ShiftPhase>(ShiftPhase.Lobby);
        public readonly NetworkVariable<int> ShiftNumber = new NetworkVariable<int>(1);
        /// <summary>
        /// Absolute deadline in server time seconds. It is set to 0 in Results and Lobby, which
        /// have no timer.
        /// </summary>
        public readonly NetworkVariable<double> PhaseEndTime = new NetworkVariable<double>(0d);
        public readonly NetworkVariable<ShiftStats> LastShiftStats = new NetworkVariable<ShiftStats>();
        public readonly NetworkVariable<DayModifier> CurrentDay = new NetworkVariable<DayModifier>(DayModifier.Normal);
        public readonly NetworkVariable<ShiftObjective> PrimaryObjective = new NetworkVariable<ShiftObjective>();
        public readonly NetworkVariable<ShiftObjective> SecondaryObjective = new NetworkVariable<ShiftObjective>();
        /// <summary>
        /// Zeroed when a shift starts and set once when it finishes, so clients can show the last
        /// charge on the results screen.
        /// </summary>
        public readonly NetworkVariable<int> LastOperatingCosts = new NetworkVariable<int>(0);

        /// <summary>
        /// Server-only save data. It stays null on clients and is filled from the live singletons
        /// before each save.
        /// </summary>
        SaveData _progression;
        /// <summary>
        /// Throttles objective refreshes during running phases to one every half second.
        /// </summary>
        float _objectiveRefreshTimer;

        /// <summary>
        /// PreShift counts as running, so its timer and objective refresh work, but GuestsAllowed
        /// excludes it.
        /// </summary>
        public bool IsShiftRunning => Phase.Value == ShiftPhase.PreShift || Phase.Value == ShiftPhase.Open || Phase.Value == ShiftPhase.Peak || Phase.Value == ShiftPhase.Closing;
        public bool GuestsAllowed => Phase.Value == ShiftPhase.Open || Phase.Value == ShiftPhase.Peak;
        public bool IsBetweenShifts => Phase.Value == ShiftPhase.Results || Phase.Value == ShiftPhase.Upgrades;

        /// <summary>
        /// Example: deadline 300 and server time 290.5 give 9.5 seconds. Once the deadline passes
        /// the value clamps to 0, and it is 0 outside running phases.
        /// </summary>
        public float PhaseSecondsRemaining => IsShiftRunning && NetworkManager != null ? Mathf.Max(0f, (float)(PhaseEndTime.Value - NetworkManager.ServerTime.Time)) : 0f;
        /// <summary>
        /// Example: shift 3 with reputation 50 gives 1 + 0.24 + 0.2 = 1.44. Shift 1 adds nothing,
        /// and without an economy reputation counts as 45.
        /// </summary>
        public float DifficultyScalar => 1f + 0.12f * Mathf.Max(0, ShiftNumber.Value - 1) + (HotelEconomy.Instance != null ? HotelEconomy.Instance.Reputation.Value : 45f) / 250f;

        void Awake() { }

        public override void OnDestroy()
        {
            // Clears the reference only when it still points here, so destroying another instance
            // keeps the current one reachable.
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            Instance = this;
            Phase.OnValueChanged += HandlePhaseChanged;

            // Clients stop here; only the server loads and applies save data.
            if (!IsServer) return;

            _progression = SaveSystem.Load();
            string loadStatus = SaveSystem.DescribeLastLoad();
            if (!string.IsNullOrEmpty(loadStatus))
                UIRoot.Instance?.ShowMessage("Save data", loadStatus);
            ShiftNumber.Value = _progression.ShiftNumber;
            HotelEconomy.Instance?.ServerApplySave(_progression);
            UpgradeManager.Instance?.ServerApplySave(_progression);
            RoomRegistry.Instance?.ServerRefreshUnlockedRooms();
            // Spawning always opens in the Lobby, even when the save holds a later shift number;
            // that number is kept for the next start.
            Phase.Value = ShiftPhase.Lobby;
        }

        public override void OnNetworkDespawn()
        {
            Phase.OnValueChanged -= HandlePhaseChanged;
        }

        void HandlePhaseChanged(ShiftPhase previous, ShiftPhase current)
        {
            PhaseChanged?.Invoke(current);
        }

        void Update()
        {
            // Phase timing is server-only; clients receive the results through the network
            // variables.
            if (!IsServer || !IsSpawned) return;

            if (IsShiftRunning)
            {
                _objectiveRefreshTimer -= Time.deltaTime;
                if (_objectiveRefreshTimer <= 0f)
                {
                    _objectiveRefreshTimer = 0.5f;
                    ServerRefreshObjectives();
                }
            }

            // Results, Upgrades and Lobby are not running phases, so they never time out and wait
            // for RPCs instead.
            if (!IsShiftRunning || NetworkManager.ServerTime.Time < PhaseEndTime.Value) return;

            switch (Phase.Value)
            {
                case ShiftPhase.PreShift:
                    EnterPhase(ShiftPhase.Open);
                    break;
                case ShiftPhase.Open:
                    EnterPhase(ShiftPhase.Peak);
                    break;
                case ShiftPhase.Peak:
                    EnterPhase(ShiftPhase.Closing);
                    break;
                case ShiftPhase.Closing:
                    // Closing has no timed successor; it ends the shift and moves to Results.
                    ServerFinishShift();
                    break;
            }
        }

        void EnterPhase(ShiftPhase phase)
        {
            BalanceConfig balance = GameContent.BalanceOrNull;
            // Falls back to 120 seconds per phase when no balance config is loaded.
            float duration = balance != null ? balance.GetPhaseDuration(phase, ShiftNumber.Value) : 120f;
            Phase.Value = phase;
            // Stored as an absolute server time, so each client can work out the remaining seconds
            // without further updates.
            PhaseEndTime.Value = NetworkManager.ServerTime.Time + duration;
        }

        void ServerStartShift()
        {
            if (!IsServer) return;
            // Clears rooms, requests, events, guests, items and laundry before the day and
            // objectives are chosen for the new shift.
            HotelEconomy.Instance?.ServerResetStats();
            RoomRegistry.Instance?.ServerResetAllRooms();
            RequestManager.Instance?.ServerClearAll();
            ChaosEventManager.Instance?.ServerResetForShift();
            GuestSpawner.Instance?.ServerResetForShift();
            CarryableObject.ServerDespawnAll();
            ItemSource.ServerRefillAll();
            LaundryMachine.Instance?.ServerReset();

            CurrentDay.Value = ShiftCampaign.PickDay(ShiftNumber.Value);
            // Objectives depend on current reputation, with 45 used when there is no economy.
            float reputation = HotelEconomy.Instance != null ? HotelEconomy.Instance.Reputation.Value : 45f;
            ShiftCampaign.BuildObjectives(ShiftNumber.Value, reputation, out ShiftObjective primary, out ShiftObjective secondary);
            PrimaryObjective.Value = primary;
            SecondaryObjective.Value = secondary;
            LastOperatingCosts.Value = 0;
            // Schedules the first objective refresh a quarter second into the shift.
            _objectiveRefreshTimer = 0.25f;

            EnterPhase(ShiftPhase.PreShift);
        }

        void ServerRefreshObjectives()
        {
            HotelEconomy economy = HotelEconomy.Instance;
            if (economy == null) return;
            ShiftStats stats = economy.Stats.Value;
            ShiftObjective primary = PrimaryObjective.Value;
            ShiftObjective secondary = SecondaryObjective.Value;
            // Each objective is updated against the live stats and then assigned back to its
            // network variable so the change replicates.
            ShiftCampaign.RefreshObjective(ref primary, stats);
            ShiftCampaign.RefreshObjective(ref secondary, stats);
            PrimaryObjective.Value = primary;
            SecondaryObjective.Value = secondary;
        }

        void ServerFinishShift()
        {
            if (!IsServer) return;
            // Guests, requests and the active event are ended before settling, even when there is
            // no economy.
            GuestSpawner.Instance?.ServerSendEveryoneHome();
            RequestManager.Instance?.ServerClearAll();
            ChaosEventManager.Instance?.ServerEndActiveEvent();

            HotelEconomy economy = HotelEconomy.Instance;
            BalanceConfig balance = GameContent.BalanceOrNull;
            if (economy != null)
            {
                // A final refresh makes the Completed flags match the closing stats before bonuses
                // are paid.
                ServerRefreshObjectives();
                ShiftStats stats = economy.Stats.Value;
                int unlockedRooms = RoomRegistry.Instance != null ? RoomRegistry.Instance.UnlockedRooms.Value : 6;
                int operatingCosts = ShiftCampaign.ComputeOperatingCosts(balance, ShiftNumber.Value, unlockedRooms, stats.GuestsServed);
                LastOperatingCosts.Value = operatingCosts;
                // A cost of zero or less is recorded in LastOperatingCosts but not charged.
                if (operatingCosts > 0)
                    economy.ServerAddMoney(-operatingCosts, "operating costs (rent, utilities, insurance)", MoneyKind.OperatingCost);

                int objectiveBonus = 0;
                // Example without config: both objectives complete pay 45 + 45 + 35 = 125, and one
                // alone pays 45.
                if (PrimaryObjective.Value.Completed) objectiveBonus += balance != null ? balance.ObjectiveBonusMoney : 45;
                if (SecondaryObjective.Value.Completed) objectiveBonus += balance != null ? balance.ObjectiveBonusMoney : 45;
                if (PrimaryObjective.Value.Completed && SecondaryObjective.Value.Completed)
                    objectiveBonus += balance != null ? balance.AllObjectivesBonusMoney : 35;
                if (objectiveBonus > 0)
                    economy.ServerAddMoney(objectiveBonus, "shift objectives completed", MoneyKind.Objective);

                // Read again after the money changes, so the stored results hold whatever those
                // calls recorded.
                stats = economy.Stats.Value;
                LastShiftStats.Value = stats;
                // Example: average 80, reputation 50 and smoothing 0.2 give +6, or 8.1 on
                // inspection day. Average 60 gives +2, or 1.3 on inspection day. Skipped without
                // config or without samples.
                if (balance != null && stats.SatisfactionSamples > 0)
                {
                    float repDelta = (stats.AverageSatisfaction - economy.Reputation.Value) * balance.ReputationSmoothing;
                    if (CurrentDay.Value == DayModifier.HealthInspectionDay)
                        repDelta *= stats.AverageSatisfaction >= 70f ? 1.35f : 0.65f;
                    economy.ServerAddReputation(repDelta, "end of shift review");
                }
            }

            // Results is untimed; a zero deadline makes PhaseSecondsRemaining report 0.
            Phase.Value = ShiftPhase.Results;
            PhaseEndTime.Value = 0;
            // The shift number is not yet incremented here; StartNextShiftRpc raises it and saves
            // again without counting another completed shift.
            ServerSaveProgression(true);
            ServerSubmitResultToBackend();
        }

        void ServerSaveProgression(bool advanceShift)
        {
            if (_progression == null) _progression = SaveSystem.CreateDefault();
            HotelEconomy.Instance?.ServerFillSave(_progression);
            UpgradeManager.Instance?.ServerFillSave(_progression);
            if (advanceShift)
            {
                _progression.TotalShiftsCompleted++;
                // Reads LastShiftStats, so with advanceShift true it must run after those stats
                // are stored.
                _progression.TotalGuestsServed += LastShiftStats.Value.GuestsServed;
            }
            _progression.ShiftNumber = ShiftNumber.Value;
            // On a dedicated server with an enabled backend, the local save file is not written;
            // the data stays in memory for the result submission.
            bool serverAuthoritativeBackend = GameRuntime.IsDedicatedServer &&
                ServerBootstrap.Instance != null &&
                ServerBootstrap.Instance.Backend != null &&
                ServerBootstrap.Instance.Backend.Enabled;
            if (!serverAuthoritativeBackend)
                SaveSystem.Save(_progression);
        }

        void ServerSubmitResultToBackend()
        {
            ServerBootstrap bootstrap = ServerBootstrap.Instance;
            // Returns without sending when there is no enabled backend.
            if (bootstrap == null || bootstrap.Backend == null || !bootstrap.Backend.Enabled) return;
            ShiftStats stats = LastShiftStats.Value;
            var ids = new System.Collections.Generic.List<string>();
            PlayerRegistry registry = PlayerRegistry.Instance;
            if (registry != null)
            {
                // Players with an empty id string are left out of the list.
                for (int i = 0; i < registry.Count; i++)
                {
                    PlayerInfo player = registry.Players[i];
                    string id = player.PlayerId.ToString();
                    if (!string.IsNullOrEmpty(id)) ids.Add(id);
                }
            }
            // Money, reputation and upgrades come from the progression data ServerFinishShift has
            // just filled. With session id abc and shift 4, resultId is shift-abc-4, and
            // completedAt is a UTC round-trip timestamp.
            var request = new SessionResultRequest
            {
                shiftNumber = ShiftNumber.Value,
                money = _progression != null ? _progression.Money : 0,
                reputation = _progression != null ? _progression.Reputation : 0f,
                upgradeMask = _progression != null ? _progression.UpgradeMask : 0,
                guestsServed = stats.GuestsServed,
                guestsLost = stats.GuestsLost,
                revenue = stats.Revenue,
                tips = stats.Tips,
                penalties = stats.Penalties,
                playerIds = ids.ToArray(),
                completedAt = DateTime.UtcNow.ToString("o"),
                resultId = $"shift-{bootstrap.Config.SessionId}-{ShiftNumber.Value}"
            };
            bootstrap.SubmitShiftResult(request);
        }

        public void ServerSkipPhase()
        {
            if (!IsServer || !IsShiftRunning) return;
            // Moves the deadline to now, so the next Update advances the phase; from Closing this
            // ends the shift.
            PhaseEndTime.Value = NetworkManager.ServerTime.Time;
        }

        public void ServerResetProgression()
        {
            if (!IsServer) return;
            // Resets saved progress and the live singletons but leaves the current phase
            // unchanged.
            SaveSystem.Delete();
            _progression = SaveSystem.CreateDefault();
            ShiftNumber.Value = _progression.ShiftNumber;
            HotelEconomy.Instance?.ServerApplySave(_progression);
            UpgradeManager.Instance?.ServerApplySave(_progression);
            RoomRegistry.Instance?.ServerRefreshUnlockedRooms();
        }

        // A single player in the lobby auto-starts the shift.
        // With two or more players the lobby waits for a manual start.
        public void ServerTryAutoStartShift()
        {
            if (!IsServer || !IsSpawned) return;
            if (Phase.Value != ShiftPhase.Lobby) return;
            PlayerRegistry players = PlayerRegistry.Instance;
            // Only an exactly single player starts automatically; an empty registry also does
            // nothing.
            if (players == null || players.Count != 1) return;
            players.ServerResetReady();
            ServerStartShift();
        }

        // ---- rpcs ----
        public void RequestStartShift()
        {
            // Does nothing before spawn; the RPC runs on the server, which checks permission and
            // phase.
            if (IsSpawned) StartShiftRpc();
        }

        public void RequestContinueToUpgrades()
        {
            if (IsSpawned) ContinueToUpgradesRpc();
        }

        public void RequestStartNextShift()
        {
            if (IsSpawned) StartNextShiftRpc();
        }

        public void RequestReturnToLobby()
        {
            if (IsSpawned) ReturnToLobbyRpc();
        }

        public void RequestResetProgression()
        {
            if (IsSpawned) ResetProgressionRpc();
        }

        /// <summary>
        /// Any client may send this RPC, so authorization happens inside the body through
        /// IsHostRequest.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void ResetProgressionRpc(RpcParams rpcParams = default)
        {
            if (!IsHostRequest(rpcParams)) return;
            ServerResetProgression();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void StartShiftRpc(RpcParams rpcParams = default)
        {
            if (!IsHostRequest(rpcParams)) return;
            // The phase check makes repeated or late start requests no-ops.
            if (Phase.Value != ShiftPhase.Lobby) return;
            PlayerRegistry.Instance?.ServerResetReady();
            ServerStartShift();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void ContinueToUpgradesRpc(RpcParams rpcParams = default)
        {
            if (!IsHostRequest(rpcParams)) return;
            if (Phase.Value != ShiftPhase.Results) return;
            Phase.Value = ShiftPhase.Upgrades;
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void StartNextShiftRpc(RpcParams rpcParams = default)
        {
            if (!IsHostRequest(rpcParams)) return;
            if (Phase.Value != ShiftPhase.Upgrades) return;
            // Incremented before saving, so the save records the shift about to be played.
            ShiftNumber.Value = ShiftNumber.Value + 1;
            ServerSaveProgression(false);
            ServerStartShift();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void ReturnToLobbyRpc(RpcParams rpcParams = default)
        {
            if (!IsHostRequest(rpcParams)) return;
            // Allowed from any phase. It clears the world and saves without counting a completed
            // shift.
            GuestSpawner.Instance?.ServerDespawnAllGuests();
            RequestManager.Instance?.ServerClearAll();
            ChaosEventManager.Instance?.ServerEndActiveEvent();
            CarryableObject.ServerDespawnAll();
            RoomRegistry.Instance?.ServerResetAllRooms();
            PlayerRegistry.Instance?.ServerResetReady();
            ServerSaveProgression(false);
            Phase.Value = ShiftPhase.Lobby;
            PhaseEndTime.Value = 0;
        }

        bool IsHostRequest(RpcParams rpcParams)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            // The host's own client id equals ServerClientId. Every other sender needs the
            // registry to grant session control, and none gets it without a registry.
            if (sender == NetworkManager.ServerClientId && NetworkManager.IsHost) return true;
            PlayerRegistry players = PlayerRegistry.Instance;
            return players != null && players.CanControlSession(sender);
        }
    }
}
