// Stand-in for Windows.Storage.Streams of the Windows Runtime, which is not available here: byte
// buffers with the reader and writer that the program uses.
using System;
using System.Collections.Generic;

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    public enum ByteOrder
    {
        LittleEndian = 0,
        BigEndian = 1,
    }

    /// <summary>
    /// A buffer over a copy of the given bytes.
    /// </summary>
    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = (byte[])bytes.Clone();
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly byte[] m_Bytes;
        private int m_Position;

        private DataReader(byte[] bytes)
        {
            m_Bytes = bytes;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((ByteBuffer)buffer).Bytes);
        }

        public uint UnconsumedBufferLength
        {
            get { return (uint)(m_Bytes.Length - m_Position); }
        }

        public byte ReadByte()
        {
            return m_Bytes[m_Position++];
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(m_Bytes, m_Position, value, 0, value.Length);
            m_Position += value.Length;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Collects bytes until DetachBuffer; big-endian until ByteOrder says otherwise, as in the
    /// Windows Runtime.
    /// </summary>
    public sealed class DataWriter
    {
        private readonly List<byte> m_Bytes = new List<byte>();

        public DataWriter()
        {
            ByteOrder = ByteOrder.BigEndian;
        }

        public ByteOrder ByteOrder { get; set; }

        public void WriteByte(byte value)
        {
            m_Bytes.Add(value);
        }

        public void WriteBoolean(bool value)
        {
            m_Bytes.Add(value ? (byte)1 : (byte)0);
        }

        public void WriteUInt16(ushort value)
        {
            byte high = (byte)(value >> 8);
            byte low = (byte)value;
            m_Bytes.AddRange(ByteOrder == ByteOrder.LittleEndian ? new[] { low, high } : new[] { high, low });
        }

        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(m_Bytes.ToArray());
            m_Bytes.Clear();
            return buffer;
        }
    }
}
