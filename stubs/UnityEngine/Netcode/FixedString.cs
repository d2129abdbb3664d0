// Stand-in for Unity.Collections FixedString32Bytes and FixedString64Bytes: unmanaged UTF-8 strings cut to 29 / 61 bytes.
using System;
using System.Runtime.CompilerServices;
using System.Text;

namespace Unity.Collections
{
    [InlineArray(30)]
    internal struct FixedBytes30
    {
        private byte element;
    }

    [InlineArray(62)]
    internal struct FixedBytes62
    {
        private byte element;
    }

    /// <summary>
    /// Text that does not fit is cut at a UTF-8 character boundary here; Unity's FixedString
    /// constructors throw an ArgumentException for such text instead.
    /// </summary>
    internal static class FixedStringUtf8
    {
        /// <summary>
        /// Copies at most capacity bytes of the text's UTF-8 form into target without splitting a
        /// character, and returns the length written.
        /// </summary>
        internal static ushort Write(string text, Span<byte> target, int capacity)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            int length = bytes.Length;
            if (length > capacity)
            {
                length = capacity;
                while (length > 0 && (bytes[length] & 0xC0) == 0x80)
                {
                    length--;
                }
            }

            bytes.AsSpan(0, length).CopyTo(target);
            return (ushort)length;
        }
    }

    public struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        public const int UTF8MaxLengthInBytes = 29;

        private ushort utf8LengthInBytes;
        private FixedBytes30 bytes;

        public FixedString32Bytes(string source)
        {
            bytes = default;
            utf8LengthInBytes = FixedStringUtf8.Write(source, bytes, UTF8MaxLengthInBytes);
        }

        public override string ToString() => Encoding.UTF8.GetString(((ReadOnlySpan<byte>)bytes).Slice(0, utf8LengthInBytes));
        public bool Equals(FixedString32Bytes other) => ((ReadOnlySpan<byte>)bytes).Slice(0, utf8LengthInBytes).SequenceEqual(((ReadOnlySpan<byte>)other.bytes).Slice(0, other.utf8LengthInBytes));
        public override bool Equals(object obj) => obj is FixedString32Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        public const int UTF8MaxLengthInBytes = 61;

        private ushort utf8LengthInBytes;
        private FixedBytes62 bytes;

        public FixedString64Bytes(string source)
        {
            bytes = default;
            utf8LengthInBytes = FixedStringUtf8.Write(source, bytes, UTF8MaxLengthInBytes);
        }

        public override string ToString() => Encoding.UTF8.GetString(((ReadOnlySpan<byte>)bytes).Slice(0, utf8LengthInBytes));
        public bool Equals(FixedString64Bytes other) => ((ReadOnlySpan<byte>)bytes).Slice(0, utf8LengthInBytes).SequenceEqual(((ReadOnlySpan<byte>)other.bytes).Slice(0, other.utf8LengthInBytes));
        public override bool Equals(object obj) => obj is FixedString64Bytes other && Equals(other);
        public override int GetHashCode() => ToString().GetHashCode();

        public static implicit operator FixedString64Bytes(string source) => new FixedString64Bytes(source);
    }
}
