// Stand-in for Netcode for GameObjects serialization (INetworkSerializable, BufferSerializer): nothing crosses the wire, so serializing does nothing.
namespace Unity.Netcode
{
    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
    }

    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>Marks the INetworkSerializable overload of SerializeValue, as Netcode does.</summary>
    public struct ForNetworkSerializable
    {
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        private TReaderWriter implementation;

        internal BufferSerializer(TReaderWriter implementation)
        {
            this.implementation = implementation;
        }

        public bool IsReader => implementation.IsReader;
        public bool IsWriter => implementation.IsWriter;

        public void SerializeValue<T>(ref T value) where T : unmanaged
        {
        }

        public void SerializeValue<T>(ref T value, ForNetworkSerializable unused = default) where T : INetworkSerializable, new()
        {
            value.NetworkSerialize(this);
        }
    }
}
