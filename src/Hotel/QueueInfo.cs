/*
 * Packs a snapshot of a waiting guest and the queue length into a value that Netcode can serialize
 * and compare. One method both reads and writes the fields. Equality allows small patience drift,
 * so tiny timer changes can be treated as no change.
 */
using HotelTogether.Core;
using HotelTogether.Interaction;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace HotelTogether.Hotel
{
    public struct QueueInfo : INetworkSerializable, System.IEquatable<QueueInfo>
    {
        public bool HasGuest;
        public FixedString32Bytes GuestName;
        public FixedString32Bytes GuestTag;
        public float Patience01;
        public int EstimatedPayment;
        public bool Vip;
        public int WaitingCount;

        /// <summary>
        /// The same method serves reading and writing, so the field order here is the wire format.
        /// Any new field must be added here in the same place on both ends.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref HasGuest);
            serializer.SerializeValue(ref GuestName);
            serializer.SerializeValue(ref GuestTag);
            serializer.SerializeValue(ref Patience01);
            serializer.SerializeValue(ref EstimatedPayment);
            serializer.SerializeValue(ref Vip);
            serializer.SerializeValue(ref WaitingCount);
        }

        public bool Equals(QueueInfo other)
        {
            return HasGuest == other.HasGuest
                && GuestName.Equals(other.GuestName)
                && GuestTag.Equals(other.GuestTag)
                && Mathf.Abs(Patience01 - other.Patience01) < 0.02f
                && EstimatedPayment == other.EstimatedPayment
                && Vip == other.Vip
                && WaitingCount == other.WaitingCount;
        }

        public override bool Equals(object obj) { return obj is QueueInfo && Equals((QueueInfo)obj); }
        /// <summary>
        /// Hashes only the name and the waiting count. Equal values always share both, so this
        /// stays consistent with the tolerant equality.
        /// </summary>
        public override int GetHashCode() { return GuestName.GetHashCode() ^ WaitingCount; }
    }
}
