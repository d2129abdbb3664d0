/*
 * Runs a networked laundry station. The server owns its state (towel count, running flag and
 * finish time) in network variables, and clients only send requests. OnInteract routes a press to
 * one of two server RPCs: loading a towel, which consumes a dirty towel from the sender's
 * inventory, or starting a wash, which stamps a finish time on the server clock. Each frame the
 * server's Update compares that time with the server clock, clears the machine, adds the batch
 * count to the towel provider's stock and rings a bell on every client. Every peer recolors the
 * light from the synced values.
 */
using HotelTogether.Audio;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Interaction;
using HotelTogether.Player;
using HotelTogether.Progression;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Hotel
{

    /// <summary>
    /// Laundry station. Drop dirty towels in (up to a batch - default 3), press to start a timed cycle,
    /// and when it finishes the clean towels restock the hotel's towel source. Wash throughput is set
    /// by BalanceConfig (and the laundry speed upgrade), and the light shows the state -
    /// idle / loaded / washing.
    /// </summary>
    public class LaundryMachine : NetworkBehaviour, IInteractable
    {
        [Header("Visuals")]
        public Renderer StatusLight;
        public Color IdleColor = new Color(0.35f, 0.35f, 0.4f);
        public Color LoadedColor = new Color(0.95f, 0.8f, 0.25f);
        public Color RunningColor = new Color(0.3f, 0.75f, 0.95f);

        public static LaundryMachine Instance { get; private set; }

        public readonly NetworkVariable<int> Loaded = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<bool> Running = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<double> FinishTime = new NetworkVariable<double>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

        private Material _lightMaterial;

        /// <summary>
        /// Falls back to 3 when no balance config is loaded, and clamps to at least 1 so a towel
        /// can always be loaded.
        /// </summary>
        private int BatchSize
        {
            get
            {
                BalanceConfig b = GameContent.BalanceOrNull;
                return Mathf.Max(1, b != null ? b.LaundryBatchSize : 3);
            }
        }

        private float CycleSeconds
        {
            get
            {
                BalanceConfig b = GameContent.BalanceOrNull;
                float baseline = b != null ? b.LaundryCycleSeconds : 25f;
                // With a 25-second baseline and a 1.25 speed multiplier this gives 20 seconds. The
                // multiplier is floored at 0.2 to guard against zero or negative values, so the
                // cycle is never longer than baseline / 0.2 (125 seconds for 25). The cycle is
                // never shorter than 3 seconds.
                return Mathf.Max(3f, baseline / Mathf.Max(0.2f, UpgradeManager.Multiplier(UpgradeEffect.LaundrySpeed)));
            }
        }

        private void Awake()
        {
            // The last machine to awaken becomes the shared instance, and OnDestroy clears it only
            // if it still points here.
            Instance = this;
            if (StatusLight != null) _lightMaterial = StatusLight.material;
        }

        private void Update()
        {
            // Runs on every peer before the server-only guard, so clients also show the synced
            // state.
            RefreshLight();
            if (!IsServer || !IsSpawned || !Running.Value) return;
            // Completion is judged against server time, so the wash ends on the first server frame
            // at or after FinishTime, whatever the frame rate.
            if (NetworkManager.ServerTime.Time < FinishTime.Value) return;

            // The count is read before Loaded is zeroed because it is the amount restocked. If no
            // towel provider exists, the machine still resets and the towels are not added
            // anywhere.
            int batch = Loaded.Value;
            Running.Value = false;
            Loaded.Value = 0;
            ItemSource towelSource = ItemSource.FindProvider(ItemType.Towel);
            if (towelSource != null) towelSource.ServerAddStock(batch);
            FinishedRpc();
        }

        private void RefreshLight()
        {
            if (_lightMaterial == null) return;
            // Running outranks loaded, so a full machine that is washing shows the running color.
            _lightMaterial.color = Running.Value ? RunningColor : (Loaded.Value > 0 ? LoadedColor : IdleColor);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void FinishedRpc()
        {
            AudioManager.PlayAt(SoundId.Bell, transform.position, 0.5f);
        }

        public InteractionInfo Describe(PlayerInteractor interactor)
        {
            if (interactor == null) return InteractionInfo.Unavailable;
            if (Running.Value)
            {
                double now = NetworkManager != null ? NetworkManager.ServerTime.Time : 0;
                // Rounds the remaining time up, so 12.3 seconds left shows as 13s. If
                // NetworkManager is null, the current time is taken as 0.
                int left = Mathf.Max(0, Mathf.CeilToInt((float)(FinishTime.Value - now)));
                return new InteractionInfo { Available = true, Prompt = string.Format("Washing... {0}s", left), Mode = InteractionMode.Press };
            }

            // Loading is checked before starting, so a player carrying a dirty towel loads it
            // while there is room. Once the batch is full, the same press starts the wash.
            if (interactor.HasItem(ItemType.DirtyTowel) && Loaded.Value < BatchSize)
                return InteractionInfo.Press(string.Format("Load dirty towel ({0}/{1})", Loaded.Value, BatchSize));
            if (Loaded.Value > 0)
                return InteractionInfo.Press(string.Format("Start wash ({0} towel(s))", Loaded.Value));
            return new InteractionInfo { Available = true, Prompt = "Empty - dirty towels come from cleaning rooms", Mode = InteractionMode.Press };
        }

        public void OnInteract(PlayerInteractor interactor)
        {
            // These client-side checks only filter the request. Both RPCs repeat them on the
            // server because the synced values can change before the call arrives.
            if (!IsSpawned || Running.Value) return;
            if (interactor != null && interactor.HasItem(ItemType.DirtyTowel) && Loaded.Value < BatchSize)
            {
                LoadTowelRpc();
                return;
            }
            if (Loaded.Value > 0) StartWashRpc();
        }

        public void OnHoldStarted(PlayerInteractor interactor) { }
        public void OnHoldCancelled(PlayerInteractor interactor) { }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        private void LoadTowelRpc(RpcParams rpcParams = default)
        {
            if (Running.Value || Loaded.Value >= BatchSize) return;
            NetworkObject senderPlayer;
            // The inventory comes from the RPC sender's client id, not from any argument.
            if (!PlayerLookup.TryGetPlayerObject(NetworkManager, rpcParams.Receive.SenderClientId, out senderPlayer)) return;
            PlayerInventory inventory = senderPlayer.GetComponent<PlayerInventory>();
            // The count rises only when the server actually removes a dirty towel from that
            // inventory.
            if (inventory == null || !inventory.ServerConsumeItem(ItemType.DirtyTowel)) return;
            Loaded.Value++;
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        private void StartWashRpc()
        {
            if (Running.Value || Loaded.Value <= 0) return;
            Running.Value = true;
            // CycleSeconds is read once here, so a speed upgrade bought mid-cycle does not shorten
            // a wash already running.
            FinishTime.Value = NetworkManager.ServerTime.Time + CycleSeconds;
        }

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        public void ServerReset()
        {
            // Does nothing on clients. On the server, any loaded towels are dropped without being
            // restocked.
            if (!IsServer) return;
            Running.Value = false;
            Loaded.Value = 0;
            FinishTime.Value = 0;
        }
    }
}
