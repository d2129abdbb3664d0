// Stand-in for Netcode for GameObjects serialization (INetworkSerializable, BufferSerializer): nothing crosses the wire, so serializing does nothing.
namespace Unity.Netcode
{
    public interface IReaderWriter { }

    public interface INetworkSerializable { }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        public void SerializeValue<T>(ref T value) where T : unmanaged
        {
        }
    }
}
