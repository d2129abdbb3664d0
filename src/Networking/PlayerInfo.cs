/*
 * Holds one player's lobby state in a form Unity Netcode can send over the network.
 * NetworkSerialize reads or writes all seven fields in one fixed order, and value equality
 * compares every field.
 */
using System;
using HotelTogether.Core;
using Unity.Collections;
using Unity.Netcode;

namespace HotelTogether.Networking
{
    public struct PlayerInfo : INetworkSerializable, IEquatable<PlayerInfo>
    {
        public ulong ClientId;
        public FixedString32Bytes Name;
        public FixedString64Bytes PlayerId;
        public bool Ready;
        public int ColorIndex;
        public bool IsSessionOwner;
        public StaffRole Role;

        /// <summary>
        /// The same method runs for both reading and writing, so reordering or inserting a field
        /// changes the byte layout and breaks peers running the old order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref ClientId);
            serializer.SerializeValue(ref Name);
            serializer.SerializeValue(ref PlayerId);
            serializer.SerializeValue(ref Ready);
            serializer.SerializeValue(ref ColorIndex);
            serializer.SerializeValue(ref IsSessionOwner);
            serializer.SerializeValue(ref Role);
        }

        public bool Equals(PlayerInfo other) =>
            ClientId == other.ClientId &&
            Name.Equals(other.Name) &&
            PlayerId.Equals(other.PlayerId) &&
            Ready == other.Ready &&
            ColorIndex == other.ColorIndex &&
            IsSessionOwner == other.IsSessionOwner &&
            Role == other.Role;

        public override bool Equals(object obj) => obj is PlayerInfo p && Equals(p);
        /// <summary>
        /// Only ClientId and Name are hashed, which stays consistent with Equals because equal
        /// values always share those two fields.
        /// </summary>
        public override int GetHashCode() => ClientId.GetHashCode() ^ Name.GetHashCode();
    }
}
