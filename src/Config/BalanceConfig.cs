/*
 * Holds one asset's worth of shift tuning as plain serialized fields, grouped by inspector header.
 * The data has no state beyond those fields. GetPhaseDuration turns the four base phase lengths
 * into the length for a given shift by adding capped, linear growth to Open and Peak only. The two
 * static ByPlayerCount overloads read a per-player-count table, either float or int, and fall back
 * to a caller-supplied value when the table has no entry for that count.
 */
using HotelTogether.Core;
using UnityEngine;

namespace HotelTogether.Config
{
    /// <summary>
    /// Tuning numbers for a shift. Every caller has a hard-coded fallback for when no balance is
    /// loaded; the field initialisers here match those fallbacks.
    /// </summary>
    [CreateAssetMenu(menuName = "Hotel Together/Balance Config", fileName = "BalanceConfig")]
    public class BalanceConfig : ScriptableObject
    {
        [Header("Shift phases (seconds)")]
        public float PreShiftSeconds = 120f;
        public float OpenSeconds = 120f;
        public float PeakSeconds = 120f;
        public float ClosingSeconds = 120f;
        [Tooltip("Seconds added to Open and Peak for each shift after the first.")]
        public float PhaseGrowthPerShift;
        [Tooltip("Cap on the total growth added to one phase.")]
        public float MaxPhaseGrowth;

        [Header("Economy")]
        public int StartingMoney = 250;
        public float StartingReputation = 45f;
        [Tooltip("Fraction of the gap to the shift's average satisfaction that reputation moves each shift.")]
        public float ReputationSmoothing = 0.2f;
        public int ObjectiveBonusMoney = 45;
        public int AllObjectivesBonusMoney = 35;

        [Header("Operating costs (per shift)")]
        public int BaseRentPerShift = 40;
        public int RentPerUnlockedRoom;
        public int RentGrowthPerShift;
        public int EnergyPerUnlockedRoom;
        public int WaterPerGuestServed;
        public int InsurancePerShift;

        [Header("Rooms")]
        public float DirtyThreshold = 55f;
        [Tooltip("Cleanliness an occupant removes per second, before guest and day multipliers.")]
        public float MessPerSecond = 0.4f;
        [Tooltip("Cleanliness one cleaner restores per second.")]
        public float CleanRatePerSecond = 10f;
        [Tooltip("Cleanliness removed at checkout, times the guest's mess multiplier.")]
        public float CheckoutCleanlinessPenalty = 35f;

        [Header("Supplies")]
        public int BaseTowelStorage = 4;
        public int LaundryBatchSize = 3;
        public float LaundryCycleSeconds = 25f;

        [Header("Requests")]
        public int MaxActiveRequests = 10;

        [Header("Guest pacing")]
        public float BaseSpawnInterval = 15f;
        [Tooltip("Spawn interval factor for 1, 2, 3 and 4 players.")]
        public float[] IntervalByPlayerCount = { 1f };
        [Tooltip("Spawn interval factor applied once per shift after the first.")]
        public float IntervalPerShift = 1f;
        public float PeakIntervalMultiplier = 1f;
        public float MinSpawnInterval = 5f;
        [Tooltip("Guest cap for 1, 2, 3 and 4 players.")]
        public int[] MaxGuestsByPlayerCount = { 5 };

        [Header("Guests")]
        [Tooltip("Seconds a guest waits in the reception queue before walking out.")]
        public float QueuePatienceSeconds = 60f;
        public float StayMinSeconds = 45f;
        public float StayMaxSeconds = 80f;
        [Tooltip("Seconds between a staying guest's requests (random in this range).")]
        public float RequestIntervalMinSeconds = 15f;
        public float RequestIntervalMaxSeconds = 30f;
        public float StartingSatisfaction = 70f;
        [Tooltip("Room price before satisfaction, archetype and upgrades.")]
        public int BaseRoomPayment = 40;
        [Tooltip("Extra share of the room price paid at full satisfaction (GameMath.ComputeRoomPayment).")]
        public float PaymentSatisfactionBonus = 0.5f;
        [Tooltip("Satisfaction below which guests do not tip.")]
        public float TipThreshold = 60f;
        public float MaxTip = 12f;
        [Tooltip("Reputation lost when a guest gives up waiting.")]
        public float WalkoutReputationPenalty = 2f;

        [Header("Chaos events")]
        public float FirstEventDelay = 75f;
        public float EventIntervalSeconds = 90f;
        public float EventIntervalJitter;
        [Tooltip("Event interval factor applied once per shift after the first.")]
        public float EventIntervalPerShift = 1f;
        public float MinEventInterval = 30f;
        [Tooltip("Satisfaction an occupant loses per second while their room is flooded.")]
        public float ChaosDrainPerSecond = 1.5f;

        public float GetPhaseDuration(ShiftPhase phase, int shiftNumber)
        {
            // Growth counts shifts after the first, and Mathf.Max(0, …) keeps shift 0 or 1 at no
            // growth. Example: 15 s per shift on shift 4 gives 15 × 3 = 45, and a 40 cap turns
            // that into 40.
            float growth = Mathf.Min(MaxPhaseGrowth, PhaseGrowthPerShift * Mathf.Max(0, shiftNumber - 1));
            switch (phase)
            {
                case ShiftPhase.PreShift: return PreShiftSeconds;
                // Open and Peak share the same growth value. PreShift and Closing never grow.
                case ShiftPhase.Open: return OpenSeconds + growth;
                case ShiftPhase.Peak: return PeakSeconds + growth;
                case ShiftPhase.Closing: return ClosingSeconds;
                // Any phase value without a case gets a duration of 0.
                default: return 0f;
            }
        }

        /// <summary>
        /// Entry for 1-4 players (index players - 1); the fallback when the table is missing or
        /// too short.
        /// </summary>
        public static float ByPlayerCount(float[] table, int players, float fallback)
        {
            // A player count of 0 or less is clamped to index 0, so it reads the solo entry.
            // Example: 3 players gives index 2.
            int index = Mathf.Max(1, players) - 1;
            // With the one-entry default table, 3 players gives index 2, which is not less than
            // Length 1, so the fallback is returned.
            return table != null && index < table.Length ? table[index] : fallback;
        }

        public static int ByPlayerCount(int[] table, int players, int fallback)
        {
            // Same clamping and fallback rule as the float overload.
            int index = Mathf.Max(1, players) - 1;
            return table != null && index < table.Length ? table[index] : fallback;
        }
    }
}
