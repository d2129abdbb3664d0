/*
 * Describes one open request as a network-serializable value: its type, its room, the requesting
 * guest's network object id, and a start time and duration in server time from which the remaining
 * time and fraction are derived.
 */
using System;
using HotelTogether.Core;
using Unity.Netcode;

namespace HotelTogether.Requests
{
    public struct RequestData : INetworkSerializable, IEquatable<RequestData>
    {
        public int Id;
        public RequestType Type;
        public int RoomIndex;
        public ulong GuestNetworkObjectId;
        public double StartTime;
        public float Duration;

        /// <summary>
        /// The same method both writes and reads, so fields go over the wire in this order on every
        /// peer.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref Id);
            serializer.SerializeValue(ref Type);
            serializer.SerializeValue(ref RoomIndex);
            serializer.SerializeValue(ref GuestNetworkObjectId);
            serializer.SerializeValue(ref StartTime);
            serializer.SerializeValue(ref Duration);
        }

        public bool Equals(RequestData other) =>
            Id == other.Id && Type == other.Type && RoomIndex == other.RoomIndex &&
            GuestNetworkObjectId == other.GuestNetworkObjectId && StartTime.Equals(other.StartTime) &&
            Duration.Equals(other.Duration);

        public override bool Equals(object obj) => obj is RequestData other && Equals(other);
        /// <summary>
        /// Hashes on Id alone, which stays consistent with Equals because equal values share an Id.
        /// </summary>
        public override int GetHashCode() => Id;

        /// <summary>
        /// Clamped at zero: start 100, duration 30, at time 125 gives 5, and at 140 gives 0 rather
        /// than -10.
        /// </summary>
        public float SecondsRemaining(double serverTime) => (float)Math.Max(0.0, StartTime + Duration - serverTime);
        /// <summary>
        /// A zero duration yields 0 instead of dividing by zero.
        /// </summary>
        public float RemainingFraction(double serverTime) => Duration > 0f ? SecondsRemaining(serverTime) / Duration : 0f;
    }
}
