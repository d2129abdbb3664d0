/*
 * Accumulates one shift's counters in a value type that Netcode can send. NetworkSerialize walks
 * every field in one fixed order, and Equals compares all of the fields. AverageSatisfaction and
 * NetIncome are worked out when read and are not stored.
 */
using Unity.Netcode;

namespace HotelTogether.Hotel
{
    /// <summary>
    /// Running totals of one shift. Callers read a copy, change it and write it back whole;
    /// Penalties and OperatingCosts are positive magnitudes.
    /// </summary>
    public struct ShiftStats : INetworkSerializable, System.IEquatable<ShiftStats>
    {
        public int Revenue;
        public int Tips;
        public int Penalties;
        public int OperatingCosts;
        public int ObjectiveBonus;
        public int GuestsServed;
        public int GuestsLost;
        /// <summary>
        /// Holds the raw sum of satisfaction values, which is divided by SatisfactionSamples only
        /// when read, so adding a sample means raising both fields together.
        /// </summary>
        public float SatisfactionSum;
        public int SatisfactionSamples;
        public int RequestsCompleted;
        public int RequestsFailed;
        public int RoomsCleaned;
        public int RepairsCompleted;
        public int VipsServed;

        /// <summary>Mean satisfaction over the samples; 0 with no samples.</summary>
        public float AverageSatisfaction => SatisfactionSamples > 0 ? SatisfactionSum / SatisfactionSamples : 0f;

        /// <summary>
        /// Costs and penalties are subtracted because they are kept as positive numbers; for
        /// example, Revenue 500, Tips 40, ObjectiveBonus 100, OperatingCosts 120 and Penalties 30
        /// give 490.
        /// </summary>
        public int NetIncome => Revenue + Tips + ObjectiveBonus - OperatingCosts - Penalties;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // The same method both reads and writes through ref, so this field order is the wire
            // format and every peer must serialize in exactly this order.
            serializer.SerializeValue(ref Revenue);
            serializer.SerializeValue(ref Tips);
            serializer.SerializeValue(ref Penalties);
            serializer.SerializeValue(ref OperatingCosts);
            serializer.SerializeValue(ref ObjectiveBonus);
            serializer.SerializeValue(ref GuestsServed);
            serializer.SerializeValue(ref GuestsLost);
            serializer.SerializeValue(ref SatisfactionSum);
            serializer.SerializeValue(ref SatisfactionSamples);
            serializer.SerializeValue(ref RequestsCompleted);
            serializer.SerializeValue(ref RequestsFailed);
            serializer.SerializeValue(ref RoomsCleaned);
            serializer.SerializeValue(ref RepairsCompleted);
            serializer.SerializeValue(ref VipsServed);
        }

        public bool Equals(ShiftStats other)
        {
            // SatisfactionSum is compared with exact float equality, so any change to the sum
            // counts as a difference.
            return Revenue == other.Revenue && Tips == other.Tips && Penalties == other.Penalties
                && OperatingCosts == other.OperatingCosts && ObjectiveBonus == other.ObjectiveBonus
                && GuestsServed == other.GuestsServed && GuestsLost == other.GuestsLost
                && SatisfactionSum == other.SatisfactionSum && SatisfactionSamples == other.SatisfactionSamples
                && RequestsCompleted == other.RequestsCompleted && RequestsFailed == other.RequestsFailed
                && RoomsCleaned == other.RoomsCleaned && RepairsCompleted == other.RepairsCompleted
                && VipsServed == other.VipsServed;
        }

        public override bool Equals(object obj) { return obj is ShiftStats && Equals((ShiftStats)obj); }
        /// <summary>
        /// Mixes only three fields, which stays consistent with Equals because equal values always
        /// share those three.
        /// </summary>
        public override int GetHashCode() { return Revenue ^ (GuestsServed << 8) ^ (RequestsCompleted << 16); }
    }
}
