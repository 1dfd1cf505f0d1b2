using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Multibonk.Net
{
    /// <summary>
    /// One message on the wire. Id is the first byte of the frame; Write adds the body. Readers are
    /// static methods of each packet or inline in its handler.
    /// </summary>
    public interface IPacket
    {
        byte Id { get; }
        void Write(NetWriter writer);
    }

    /// <summary>Little-endian body writer; strings are a ushort UTF-8 byte count and the bytes.</summary>
    public sealed class NetWriter
    {
        private byte[] _buffer = new byte[64];
        private int _length;

        public int Length => _length;

        public void WriteByte(byte value) => Reserve(1)[0] = value;
        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);
        public void WriteUShort(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Reserve(2), value);
        public void WriteInt(int value) => BinaryPrimitives.WriteInt32LittleEndian(Reserve(4), value);
        public void WriteLong(long value) => BinaryPrimitives.WriteInt64LittleEndian(Reserve(8), value);
        public void WriteFloat(float value) => BinaryPrimitives.WriteSingleLittleEndian(Reserve(4), value);

        /// <summary>Raw bytes with no length prefix; the reader knows the count from the rest of the body.</summary>
        public void WriteBytes(byte[] bytes) => bytes.CopyTo(Reserve(bytes.Length));

        public void WriteString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > ushort.MaxValue) throw new ArgumentException("String too long for the wire.", nameof(value));
            WriteUShort((ushort)bytes.Length);
            WriteBytes(bytes);
        }

        public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();

        private Span<byte> Reserve(int count)
        {
            if (_length + count > _buffer.Length)
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
            var span = _buffer.AsSpan(_length, count);
            _length += count;
            return span;
        }

        /// <summary>The whole packet, id byte first, as one frame body.</summary>
        public static byte[] Serialize(IPacket packet)
        {
            var writer = new NetWriter();
            writer.WriteByte(packet.Id);
            packet.Write(writer);
            return writer.ToArray();
        }
    }

    /// <summary>Reads what NetWriter wrote; reading past the end throws IndexOutOfRangeException.</summary>
    public sealed class NetReader
    {
        private readonly byte[] _data;
        private int _position;

        public NetReader(byte[] data) => _data = data ?? throw new ArgumentNullException(nameof(data));

        public int Remaining => _data.Length - _position;

        public byte ReadByte() => Take(1)[0];

        /// <summary>Only 0 and 1 are booleans; any other byte is a malformed packet.</summary>
        public bool ReadBool() => ReadByte() switch
        {
            0 => false,
            1 => true,
            var other => throw new InvalidDataException($"Invalid bool byte {other}."),
        };

        public ushort ReadUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public long ReadLong() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public float ReadFloat() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public string ReadString() => Encoding.UTF8.GetString(Take(ReadUShort()));

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count > Remaining) throw new IndexOutOfRangeException($"Packet ended: {count} bytes wanted, {Remaining} left.");
            var span = new ReadOnlySpan<byte>(_data, _position, count);
            _position += count;
            return span;
        }
    }
}
