using UnityEngine;

namespace HotelTogether.Core
{
    /// <summary>
    /// Pure game-economy formulas, kept free of Unity runtime state so the server authority and tests
    /// agree on results.
    /// </summary>
    public static class GameMath
    {
        /// <summary>Classify a room from occupancy and cleanliness. Occupied beats dirty.</summary>
        public static RoomState EvaluateRoomState(bool occupied, float cleanliness, float dirtyThreshold)
        {
            // Checked first, so an occupied room is never reported as dirty, whatever its
            // cleanliness.
            if (occupied)
            {
                return RoomState.Occupied;
            }

            // Strict less-than: cleanliness exactly at the threshold counts as available.
            if (cleanliness < dirtyThreshold)
            {
                return RoomState.Dirty;
            }

            return RoomState.Available;
        }

        /// <summary>
        /// What a guest pays for the room: the base price, raised by up to satisfactionBonus of it
        /// at full satisfaction.
        /// </summary>
        public static int ComputeRoomPayment(int basePayment, float satisfaction, float satisfactionBonus)
        {
            // Satisfaction is clamped to 0–100 and scaled to 0–1. For example, base 40,
            // satisfaction 50, bonus 0.5 gives 40 × 1.25 = 50.
            float normalised = Mathf.Clamp(satisfaction, 0f, 100f) / 100f;
            // The clamp to zero only matters for a negative base or a bonus below −1; the result
            // is never negative.
            return Mathf.Max(0, Mathf.RoundToInt(basePayment * (1f + satisfactionBonus * normalised)));
        }

        /// <summary>
        /// Linear guest gratuity. Below the satisfaction threshold nobody tips; from there the tip
        /// rises to maxTip times the multiplier at 100.
        /// </summary>
        public static int ComputeTip(float satisfaction, float threshold, float maxTip, float multiplier)
        {
            if (satisfaction < threshold)
            {
                return 0;
            }

            // The span is at least 1, so a threshold at or above 99 cannot divide by zero or by a
            // tiny number.
            float span = Mathf.Max(1f, 100f - threshold);
            float quality = Mathf.Clamp01((satisfaction - threshold) / span);
            // For example, threshold 60, satisfaction 80, maxTip 10, multiplier 2 gives quality
            // 0.5 and a tip of 10. A negative multiplier yields zero.
            return Mathf.Max(0, Mathf.RoundToInt(maxTip * quality * Mathf.Max(0f, multiplier)));
        }

        public static bool IsUpgradePurchased(int mask, int bitIndex)
        {
            // Bits outside 0–31 do not fit an int mask and read as not purchased, which avoids
            // C#'s shift-count masking (1 << 32 == 1).
            if (bitIndex < 0 || bitIndex > 31)
            {
                return false;
            }

            return (mask & (1 << bitIndex)) != 0;
        }

        public static bool IsUpgradeAvailable(int mask, int bitIndex, int requiresBitIndex, int minShift, int shiftNumber)
        {
            // An upgrade already owned is never offered again.
            if (bitIndex < 0 || bitIndex > 31 || IsUpgradePurchased(mask, bitIndex))
            {
                return false;
            }

            if (shiftNumber < minShift)
            {
                return false;
            }

            // A negative requiresBitIndex means the upgrade has no prerequisite.
            return requiresBitIndex < 0 || IsUpgradePurchased(mask, requiresBitIndex);
        }

        public static int PurchaseUpgrade(int mask, int bitIndex)
        {
            // Out-of-range bits leave the mask unchanged.
            if (bitIndex < 0 || bitIndex > 31)
            {
                return mask;
            }

            // Setting bit 31 makes the int mask negative, and IsUpgradePurchased still reads it
            // correctly.
            return mask | (1 << bitIndex);
        }

        /// <summary>
        /// Settle a satisfaction change. Positive deltas can be amplified; penalties stay at face value
        /// so shiftwork, noise, and neglect remain meaningful.
        /// </summary>
        public static float ApplySatisfactionDelta(float current, float delta, float positiveMultiplier)
        {
            // Zero and negative deltas bypass the multiplier. A negative multiplier is treated as
            // 0, so it cancels gains instead of turning them into losses.
            float applied = delta > 0f ? delta * Mathf.Max(0f, positiveMultiplier) : delta;
            // For example, current 90, delta +10, multiplier 1.5 gives 105, clamped to 100.
            return Mathf.Clamp(current + applied, 0f, 100f);
        }

        /// <summary>Hotel reputation (0–100) maps to a printable star metric (1–5).</summary>
        public static int ReputationToStars(float reputation)
        {
            // Each 20 points adds a star: 0–19.99 gives 1 and 80–99.99 gives 5. 100 would give 6
            // and is clamped back to 5.
            return Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp(reputation, 0f, 100f) / 20f) + 1, 1, 5);
        }
    }
}
