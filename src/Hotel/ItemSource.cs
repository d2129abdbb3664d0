/*
 * Dispenses an item into a player's inventory when they interact with it, with the server deciding
 * every take. Each instance joins a static registry in Awake and leaves it in OnDestroy, so
 * FindProvider and ServerRefillAll can reach sources without a scene search. A limited source
 * keeps a server-written Stock network variable that is filled to Capacity on spawn; every peer
 * listens for its changes and shows or hides StockProps to match. A take goes from Describe (the
 * prompt) to OnInteract (a local pre-check) to TakeItemRpc on the server, which rechecks stock,
 * adds the item, lowers stock and sends the pickup sound back to the requester alone.
 */
using System.Collections.Generic;
using HotelTogether.Audio;
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Interaction;
using HotelTogether.Items;
using HotelTogether.Player;
using HotelTogether.Progression;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// A place a guest can take an item from - fresh towels off the shelf etc.
    /// Limited sources run out (server NetworkVariable) and can show shrinking stock
    /// visuals (prop children hidden one by one as stock depletes).
    /// </summary>
    public class ItemSource : NetworkBehaviour, IInteractable
    {
        [Header("Config")]
        public ItemType Provides = ItemType.Towel;
        public string SourceLabel = "towel shelf";

        [Tooltip("Limited sources run out and must be refilled (towels).")]
        public bool Limited;

        [Tooltip("Base capacity before the storage upgrade.")]
        public int BaseCapacity = 4;

        [Header("Visuals")]
        [Tooltip("Props hidden one by one as the stock runs down.")]
        public GameObject[] StockProps;

        /// <summary>
        /// Shared by all instances and kept in Awake order, which decides which source FindProvider
        /// returns first.
        /// </summary>
        private static readonly List<ItemSource> Sources = new List<ItemSource>();
        public readonly NetworkVariable<int> Stock =
            new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone,
                NetworkVariableWritePermission.Server);

        /// <summary>
        /// Recomputed on each read, so upgrades bought later raise the ceiling that ServerAddStock
        /// clamps to, but Stock itself only grows on a refill or an add.
        /// </summary>
        public int Capacity
        {
            get
            {
                var balance = GameContent.BalanceOrNull;
                // Loaded balance data overrides the inspector BaseCapacity; for example, 4 plus 2
                // TowelCapacity upgrades gives 6, and any sum below 1 is raised to 1.
                int baseCap = balance != null ? balance.BaseTowelStorage : BaseCapacity;
                int extra = UpgradeManager.Instance != null
                    ? UpgradeManager.Instance.GetCount(UpgradeEffect.TowelCapacity) : 0;
                return Mathf.Max(1, baseCap + extra);
            }
        }

        private void Awake()
        {
            Sources.Add(this);
        }

        public override void OnDestroy()
        {
            Sources.Remove(this);
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            if (IsServer && Limited)
            {
                Stock.Value = Capacity;
            }

            // Subscribe first, then refresh once, so the props also match a stock value that was
            // already replicated when this object spawned.
            Stock.OnValueChanged += HandleStockChanged;
            RefreshProps();
        }

        public override void OnNetworkDespawn()
        {
            Stock.OnValueChanged -= HandleStockChanged;
        }

        private void HandleStockChanged(int previous, int current)
        {
            RefreshProps();
        }

        private void RefreshProps()
        {
            if (StockProps == null || StockProps.Length == 0)
            {
                return;
            }

            // Visible props equal the stock fraction times the prop count, rounded up so any
            // non-zero stock shows at least one. For example, stock 1 of capacity 6 with 4 props
            // gives 0.67, which shows 1 prop; stock 0 shows none. Unlimited sources show every
            // prop.
            int visible = Limited ? Mathf.Clamp(Mathf.CeilToInt(
                              (float) Stock.Value / Mathf.Max(1, Capacity) * StockProps.Length), 0, StockProps.Length)
                          : StockProps.Length;
            for (int i = 0; i < StockProps.Length; i++)
            {
                // Null slots are skipped, and SetActive is only called when the state actually
                // changes.
                if (StockProps[i] != null && StockProps[i].activeSelf != (i < visible))
                {
                    StockProps[i].SetActive(i < visible);
                }
            }
        }

        // ------------------------------------------------------------ queries
        /// <summary>The source providing an item type (first one wins).</summary>
        public static ItemSource FindProvider(ItemType item)
        {
            for (int i = 0; i < Sources.Count; i++)
            {
                if (Sources[i] != null && Sources[i].Provides == item)
                {
                    return Sources[i];
                }
            }

            return null;
        }

        public void ServerAddStock(int amount)
        {
            if (!IsServer || !Limited)
            {
                return;
            }

            // A negative amount removes stock, and the result always stays within 0 and the
            // current Capacity.
            Stock.Value = Mathf.Clamp(Stock.Value + amount, 0, Capacity);
        }

        /// <summary>Refill a limited source (laundry day).</summary>
        public void ServerRefill()
        {
            if (IsServer && Limited)
            {
                Stock.Value = Capacity;
            }
        }

        public static void ServerRefillAll()
        {
            for (int i = 0; i < Sources.Count; i++)
            {
                // Unlimited sources and calls made off the server are ignored inside ServerRefill.
                Sources[i]?.ServerRefill();
            }
        }

        // ---------------------------------------------------------- IInteractable
        public InteractionInfo Describe(PlayerInteractor interactor)
        {
            if (interactor == null || interactor.Inventory == null)
            {
                return InteractionInfo.Unavailable;
            }

            string item = ItemVisuals.GetDisplayName(Provides).ToLowerInvariant();
            // The empty prompt is still marked Available so players see the reason. Pressing still
            // sends the RPC, and the server turns it down.
            if (Limited && Stock.Value <= 0)
            {
                return new InteractionInfo
                {
                    Available = true,
                    Prompt = "The " + SourceLabel + " is empty - run the laundry!",
                    Mode = InteractionMode.Press
                };
            }

            if (!interactor.Inventory.HasFreeSlot)
            {
                return new InteractionInfo
                {
                    Available = true,
                    Prompt = "Hands full (Q drops an item)",
                    Mode = InteractionMode.Press
                };
            }

            string stock = Limited ? " (" + Stock.Value + ")" : string.Empty;
            return InteractionInfo.Press("Take " + item + stock);
        }

        public void OnInteract(PlayerInteractor interactor)
        {
            // This client check only avoids a pointless RPC. The server re-checks everything
            // through ServerTryAddItem.
            if (!IsSpawned || interactor == null || interactor.Inventory == null ||
                !interactor.Inventory.HasFreeSlot)
            {
                return;
            }

            TakeItemRpc();
        }

        public void OnHoldStarted(PlayerInteractor interactor)
        {
        }

        public void OnHoldCancelled(PlayerInteractor interactor)
        {
        }

        [Rpc(SendTo.Server)]
        private void TakeItemRpc(RpcParams rpcParams = default)
        {
            // Stock can drop between showing the prompt and this call, for example when two
            // players reach for the last towel, so the server checks it again.
            if (Limited && Stock.Value <= 0)
            {
                return;
            }

            // The receiving inventory comes from the sender's client id, not from anything the
            // client passes in.
            if (!PlayerLookup.TryGetPlayerObject(NetworkManager, rpcParams.Receive.SenderClientId,
                    out var playerObject))
            {
                return;
            }

            var inventory = playerObject.GetComponent<PlayerInventory>();
            if (inventory == null || !inventory.ServerTryAddItem(Provides))
            {
                return;
            }

            // Stock is only spent after the item was actually added, so a failed add costs
            // nothing.
            if (Limited)
            {
                Stock.Value = Mathf.Max(0, Stock.Value - 1);
            }

            // Only the player who took the item hears the pickup sound.
            TakeFeedbackRpc(RpcTarget.Single(rpcParams.Receive.SenderClientId, RpcTargetUse.Temp));
        }

        [Rpc(SendTo.SpecifiedInParams)]
        private void TakeFeedbackRpc(RpcParams rpcParams)
        {
            AudioManager.Play(SoundId.PickUp, 0.6f);
        }
    }
}
