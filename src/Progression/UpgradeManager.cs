/*
 * Keeps the set of bought upgrades as one server-written integer bitmask and works out effect
 * values by scanning the content's upgrade list against it. The queries read the replicated mask,
 * so any peer gets the same answers once the value has synced, and GameMath handles the bit tests
 * and bit setting. A purchase goes from RequestPurchase to PurchaseRpc on the server. There it is
 * checked against the current shift number and paid for through HotelEconomy, then the bit is set
 * and the room registry refreshes its unlocked rooms. Save and load copy the mask unchanged.
 */
using HotelTogether.Config;
using HotelTogether.Core;
using HotelTogether.Hotel;
using HotelTogether.Shift;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Progression
{
    /// <summary>
    /// Which upgrades are purchased (a replicated bitmask) and the queries every
    /// other system uses to apply their effects — one place, so the Upgrades
    /// panel, the request list, and the labour loops can never disagree on
    /// what's unlocked.
    ///
    /// Purchases are server RPCs; the server re-checks affordability and
    /// prerequisites before charging, so a desynced client UI can never
    /// double-spend.
    /// </summary>
    public class UpgradeManager : NetworkBehaviour
    {
        public static UpgradeManager Instance { get; private set; }
        /// <summary>
        /// Starts at 0, meaning nothing is bought; each upgrade owns the bit at its BitIndex.
        /// </summary>
        public readonly NetworkVariable<int> PurchasedMask =
            new NetworkVariable<int>(0, readPerm: NetworkVariableReadPermission.Everyone,
                writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// Only the instance that still holds the static slot clears it on destroy, so tearing down
        /// an old instance never wipes out a newer one.
        /// </summary>
        void Awake() => Instance = this;
        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        /// <summary>
        /// A null definition counts as not purchased rather than throwing.
        /// </summary>
        public bool IsPurchased(UpgradeDefinition upgrade) =>
            upgrade != null && GameMath.IsUpgradePurchased(PurchasedMask.Value, upgrade.BitIndex);

        /// <summary>
        /// Availability combines the upgrade's own bit, its prerequisite bit, its minimum shift and
        /// the given shift number; the rule itself is in GameMath.
        /// </summary>
        public bool IsAvailable(UpgradeDefinition upgrade, int shiftNumber) =>
            upgrade != null && GameMath.IsUpgradeAvailable(PurchasedMask.Value, upgrade.BitIndex,
                                                     upgrade.RequiresBitIndex, upgrade.MinShift, shiftNumber);

        /// <summary>Multiplicative stack of every purchased upgrade of this effect type.</summary>
        public float GetMultiplier(UpgradeEffect effect)
        {
            var content = GameContent.Instance;
            // With no content loaded there is nothing to stack, so the neutral factor 1 is
            // returned.
            if (content == null) return 1f;
            float result = 1f;
            for (int i = 0; i < content.Upgrades.Length; i++)
            {
                var u = content.Upgrades[i];
                if (u == null || u.Effect != effect || !IsPurchased(u)) continue;
                // Factors multiply: purchased magnitudes 1.2 and 1.5 for one effect give 1.8, and
                // none purchased leaves 1.
                result *= u.Magnitude;
            }
            return result;
        }

        /// <summary>How many whole units this upgrade family grants.</summary>
        public int GetCount(UpgradeEffect effect)
        {
            var content = GameContent.Instance;
            if (content == null) return 0;
            float total = 0f;
            for (int i = 0; i < content.Upgrades.Length; i++)
            {
                var u = content.Upgrades[i];
                if (u == null || u.Effect != effect || !IsPurchased(u)) continue;
                // Magnitudes are summed as floats and rounded only once at the end, so 1.4 + 1.4 =
                // 2.8 becomes 3.
                total += u.Magnitude;
            }
            return Mathf.RoundToInt(total);
        }

        public bool Has(UpgradeEffect effect)
        {
            var content = GameContent.Instance;
            if (content == null) return false;
            for (int i = 0; i < content.Upgrades.Length; i++)
            {
                var u = content.Upgrades[i];
                // Returns on the first purchased match; the magnitude plays no part.
                if (u == null || u.Effect != effect || !IsPurchased(u)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Static shortcut that falls back to 1 when no manager exists, so callers need no null
        /// check.
        /// </summary>
        public static float Multiplier(UpgradeEffect effect)
            => Instance != null ? Instance.GetMultiplier(effect) : 1f;

        // ------------------------------------------------------------ purchase ---

        public void RequestPurchase(int bitIndex)
        {
            // Before the object is spawned the request is dropped silently instead of sending an
            // RPC.
            if (!IsSpawned) return;
            PurchaseRpc(bitIndex);
        }

        /// <summary>
        /// Any client may invoke it, and the body runs on the server with the sender's id available
        /// in rpcParams.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
        void PurchaseRpc(int bitIndex, RpcParams rpcParams = default)
        {
            var content = GameContent.Instance;
            var economy = HotelEconomy.Instance;
            if (content == null || economy == null) return;
            var upgrade = content.GetUpgradeByBit(bitIndex);
            if (upgrade == null)
            {
                GameLog.Warn($"[Upgrade] Client {rpcParams.Receive.SenderClientId} asked for unknown upgrade bit {bitIndex}.");
                return;
            }
            // Without a shift manager, shift 1 is assumed for the minimum-shift check.
            int shiftNumber = ShiftManager.Instance != null ? ShiftManager.Instance.ShiftNumber.Value : 1;
            if (!IsAvailable(upgrade, shiftNumber)) return;
            // The money is taken before the bit is set, so a failed spend leaves the mask
            // unchanged.
            if (!economy.ServerTrySpend(upgrade.Cost, $"upgrade: {upgrade.DisplayName}")) return;
            PurchasedMask.Value = GameMath.PurchaseUpgrade(PurchasedMask.Value, upgrade.BitIndex);
            // Runs after the mask is written, so the refresh sees the new bit.
            RoomRegistry.Instance?.ServerRefreshUnlockedRooms();
        }

        // ------------------------------------------------------------------ save ---

        public void ServerApplySave(SaveData data)
        {
            // Only the server loads, and the saved mask replaces the current one whole, with no
            // merging or re-validation.
            if (!IsServer || data == null) return;
            PurchasedMask.Value = data.UpgradeMask;
        }

        public void ServerFillSave(SaveData data)
        { if (data != null) data.UpgradeMask = PurchasedMask.Value; }
    }
}
