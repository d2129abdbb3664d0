/*
 * Holds the hotel's shared money, reputation and per-shift statistics as network variables that
 * only the server writes and every peer reads. Gameplay code changes them through the Server*
 * methods, which return early on clients. Each money change also sends an RPC that raises
 * MoneyChanged on every client and the host, so UI can show it. On spawn the server seeds starting
 * values from the balance config, and save data is copied in and out through ServerApplySave and
 * ServerFillSave.
 */
using HotelTogether.Config;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Hotel
{
    public class HotelEconomy : NetworkBehaviour
    {
        /// <summary>
        /// Set by whichever instance ran Awake most recently, and cleared only when that same
        /// instance is destroyed.
        /// </summary>
        public static HotelEconomy Instance { get; private set; }

        public readonly NetworkVariable<int> Money = new NetworkVariable<int>(0);
        /// <summary>
        /// ServerAddReputation and ServerApplySave clamp this to the 0 to 100 range.
        /// </summary>
        public readonly NetworkVariable<float> Reputation = new NetworkVariable<float>(45f);
        /// <summary>
        /// Running totals for the current shift, cleared by ServerResetStats.
        /// </summary>
        public readonly NetworkVariable<ShiftStats> Stats = new NetworkVariable<ShiftStats>();

        /// <summary>
        /// Raised on each client and the host with the signed amount and the shortened reason.
        /// </summary>
        public event System.Action<int, string> MoneyChanged;

        public int Stars => HotelTogether.Core.GameMath.ReputationToStars(Reputation.Value);

        void Awake()
        {
            Instance = this;
        }

        public override void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            // Seeds values only on the server and only while money is still zero. Without a
            // balance config it falls back to 250 money and 45 reputation.
            if (IsServer && Money.Value == 0)
            {
                BalanceConfig balance = GameContent.BalanceOrNull;
                Money.Value = balance != null ? balance.StartingMoney : 250;
                Reputation.Value = balance != null ? balance.StartingReputation : 45f;
            }
        }

        public void ServerAddMoney(int amount, string reason, MoneyKind kind = MoneyKind.Revenue)
        {
            if (!IsServer || amount == 0)
            {
                return;
            }
            // Money never drops below zero: with 30 in hand, adding -50 leaves 0.
            Money.Value = Mathf.Max(0, Money.Value + amount);

            // Each kind adds only its matching sign to one stats bucket, stored as a positive
            // number. A Penalty of -20 adds 20 to Penalties, while a positive Penalty or a
            // negative Revenue adds nothing. Writing the local back to Stats.Value is what sends
            // the update.
            ShiftStats stats = Stats.Value;
            switch (kind)
            {
                case MoneyKind.Revenue:
                    stats.Revenue += Mathf.Max(0, amount);
                    break;
                case MoneyKind.Tip:
                    stats.Tips += Mathf.Max(0, amount);
                    break;
                case MoneyKind.Penalty:
                    stats.Penalties += Mathf.Abs(Mathf.Min(0, amount));
                    break;
                case MoneyKind.OperatingCost:
                    stats.OperatingCosts += Mathf.Abs(Mathf.Min(0, amount));
                    break;
                case MoneyKind.Objective:
                    stats.ObjectiveBonus += Mathf.Max(0, amount);
                    break;
            }
            Stats.Value = stats;

            // The reason is cut to 60 characters before it becomes the fixed-size string the RPC
            // carries.
            MoneyToastRpc(amount, Truncate(reason, 60));
        }

        public bool ServerTrySpend(int amount, string reason)
        {
            // Returns false on clients, for negative amounts, and when money is short (spending
            // 120 with 100 in hand leaves money unchanged). Spending does not touch the shift
            // stats.
            if (!IsServer || amount < 0 || Money.Value < amount)
            {
                return false;
            }
            Money.Value -= amount;
            MoneyToastRpc(-amount, Truncate(reason, 60));
            return true;
        }

        [Rpc(SendTo.ClientsAndHost)]
        void MoneyToastRpc(int amount, FixedString64Bytes reason)
        {
            MoneyChanged?.Invoke(amount, reason.ToString());
        }

        public void ServerAddReputation(float delta, string reason)
        {
            if (!IsServer || Mathf.Approximately(delta, 0f))
            {
                return;
            }
            // The result is clamped, so +10 on 95 gives 100.
            Reputation.Value = Mathf.Clamp(Reputation.Value + delta, 0f, 100f);
        }

        public void ServerResetStats()
        {
            if (IsServer)
            {
                Stats.Value = new ShiftStats();
            }
        }

        public void ServerRecordGuestServed(float satisfaction)
        {
            if (!IsServer)
            {
                return;
            }
            ShiftStats stats = Stats.Value;
            stats.GuestsServed++;
            stats.SatisfactionSum += Mathf.Clamp(satisfaction, 0f, 100f);
            stats.SatisfactionSamples++;
            Stats.Value = stats;
        }

        public void ServerRecordGuestLost()
        {
            if (!IsServer)
            {
                return;
            }
            ShiftStats stats = Stats.Value;
            stats.GuestsLost++;
            // A lost guest counts as a satisfaction sample of zero, so it lowers any average taken
            // as sum over samples.
            stats.SatisfactionSum += 0f;
            stats.SatisfactionSamples++;
            Stats.Value = stats;
        }

        public void ServerRecordRequest(bool completed)
        {
            if (!IsServer)
            {
                return;
            }
            ShiftStats stats = Stats.Value;
            if (completed)
            {
                stats.RequestsCompleted++;
            }
            else
            {
                stats.RequestsFailed++;
            }
            Stats.Value = stats;
        }

        public void ServerRecordRoomCleaned()
        {
            if (!IsServer)
            {
                return;
            }
            ShiftStats stats = Stats.Value;
            stats.RoomsCleaned++;
            Stats.Value = stats;
        }

        public void ServerRecordRepair()
        {
            if (!IsServer)
            {
                return;
            }
            ShiftStats stats = Stats.Value;
            stats.RepairsCompleted++;
            Stats.Value = stats;
        }

        public void ServerRecordVipServed()
        {
            if (!IsServer)
            {
                return;
            }
            ShiftStats stats = Stats.Value;
            stats.VipsServed++;
            Stats.Value = stats;
        }

        public void ServerApplySave(HotelTogether.Core.SaveData data)
        {
            if (!IsServer || data == null)
            {
                return;
            }
            Money.Value = Mathf.Max(0, data.Money);
            Reputation.Value = Mathf.Clamp(data.Reputation, 0f, 100f);
        }

        /// <summary>
        /// Unlike the other Server methods this does not check IsServer, so it copies whatever
        /// values this peer currently holds.
        /// </summary>
        public void ServerFillSave(HotelTogether.Core.SaveData data)
        {
            if (data == null)
            {
                return;
            }
            data.Money = Money.Value;
            data.Reputation = Reputation.Value;
        }

        /// <summary>
        /// Null or empty input becomes an empty string.
        /// </summary>
        static string Truncate(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
