/*
 * ByteWriter and ByteReader each walk a caller's byte array with a public Position, advancing it
 * by each field's size: 2, 4 or 8 bytes for numbers in BitConverter's machine byte order, and the
 * byte count for strings. Fields must be read back in the order and sizes they were written, and
 * strings carry no length, so the reader must be told it.
 */
using System;
using System.Text;

namespace QDNet
{
    /// <summary>
    /// Writes the fields of a packet header into a byte array.
    /// </summary>
    internal class ByteWriter
    {
        private byte[] Buffer;
        public int Position = 0;

        public ByteWriter(byte[] pBuffer)
        {
            Buffer = pBuffer;
        }

        public void WriteString(string S)
        {
            // The length is counted in Encoding.Default bytes, which can differ from the string's
            // character count.
            WriteBytes(Encoding.Default.GetBytes(S));
        }

        public void WriteUInt64(UInt64 V)
        {
            WriteBytes(BitConverter.GetBytes(V));
        }

        public void WriteUInt16(UInt16 V)
        {
            WriteBytes(BitConverter.GetBytes(V));
        }

        public void WriteUInt32(UInt32 V)
        {
            WriteBytes(BitConverter.GetBytes(V));
        }

        private void WriteBytes(byte[] B)
        {
            Array.Copy(B, 0, Buffer, Position, B.Length);
            Position += B.Length;
        }
    }

    /// <summary>
    /// Reads the fields of a packet header from a byte array.
    /// </summary>
    internal class ByteReader
    {
        private byte[] Buffer;
        public int Position = 0;

        public ByteReader(byte[] pBuffer)
        {
            Buffer = pBuffer;
        }

        public string ReadStringLen(int Length)
        {
            string S = Encoding.Default.GetString(Buffer, Position, Length);
            Position += Length;
            return S;
        }

        public UInt64 ReadUInt64()
        {
            // Advances first and reads behind it: from Position 10 it reads bytes 10 to 17 and
            // leaves Position at 18.
            Position += 8;
            return BitConverter.ToUInt64(Buffer, Position - 8);
        }

        public UInt16 ReadUInt16()
        {
            Position += 2;
            return BitConverter.ToUInt16(Buffer, Position - 2);
        }

        public UInt32 ReadUInt32()
        {
            Position += 4;
            return BitConverter.ToUInt32(Buffer, Position - 4);
        }
    }
}
