using System;
using System.IO;
using System.Text;

namespace Torlanex.TestCore.MsgPack
{
    /// <summary>
    /// Writes values in MessagePack form. GetBytes gives one array holding every packed element, so
    /// that MsgUnpacker knows where the packet ends even in a zero-filled receive buffer. Integers
    /// take their shortest form, byte arrays and non-ASCII text are bin, ASCII text is str.
    /// </summary>
    public class MsgPacker : IDisposable
    {
        private MemoryStream body = new MemoryStream();
        private int count;

        /// <summary>
        /// Packs an integer (any integral type, enum or bool).
        /// </summary>
        public void Pack<T>(T value)
        {
            WriteInteger(value);
            count++;
        }

        /// <summary>
        /// A byte array is packed as bin, any other array as an array of integers.
        /// </summary>
        public void PackArray<T>(T[] value)
        {
            if (value is byte[] bytes)
            {
                PackBytes(bytes);
                return;
            }

            WriteLength(value.Length, 0x90, 16, 0, 0xdc);
            foreach (var item in value)
            {
                WriteInteger(item);
            }
            count++;
        }

        public void PackBytes(byte[] value)
        {
            WriteRaw(value, 0, 0, 0xc4, 0xc5);
            count++;
        }

        /// <summary>
        /// Packs the text with a trailing NUL, as str.
        /// </summary>
        public void PackAsciiString(string value)
        {
            WriteRaw(Encoding.ASCII.GetBytes(value + '\0'), 0xa0, 32, 0xd9, 0xda);
            count++;
        }

        /// <summary>
        /// Packs the UTF-16 text with a trailing NUL, as bin.
        /// </summary>
        public void PackUnicodeString(string value)
        {
            PackBytes(Encoding.Unicode.GetBytes(value + '\0'));
        }

        /// <summary>
        /// Packs an array of bin items, each the encoded text with a trailing NUL.
        /// </summary>
        public void PackStringArray(string[] value, Encoding encoding)
        {
            WriteLength(value.Length, 0x90, 16, 0, 0xdc);
            foreach (var item in value)
            {
                WriteRaw(encoding.GetBytes(item + '\0'), 0, 0, 0xc4, 0xc5);
            }
            count++;
        }

        public byte[] GetBytes()
        {
            using (var packet = new MsgPacker())
            {
                packet.WriteLength(count, 0x90, 16, 0, 0xdc);
                this.body.WriteTo(packet.body);
                return packet.body.ToArray();
            }
        }

        public void Clear()
        {
            body.SetLength(0);
            count = 0;
        }

        public void Dispose()
        {
            body.Dispose();
        }

        private void WriteInteger(object value)
        {
            if (value is ulong large)
            {
                WriteUnsigned(large);
                return;
            }

            long number = Convert.ToInt64(value);
            if (number >= 0)
            {
                WriteUnsigned((ulong)number);
            }
            else if (number >= -32)
            {
                body.WriteByte((byte)number);
            }
            else if (number >= sbyte.MinValue)
            {
                Write(0xd0, (ulong)number, 1);
            }
            else if (number >= short.MinValue)
            {
                Write(0xd1, (ulong)number, 2);
            }
            else if (number >= int.MinValue)
            {
                Write(0xd2, (ulong)number, 4);
            }
            else
            {
                Write(0xd3, (ulong)number, 8);
            }
        }

        private void WriteUnsigned(ulong number)
        {
            if (number < 0x80)
            {
                body.WriteByte((byte)number);
            }
            else if (number <= byte.MaxValue)
            {
                Write(0xcc, number, 1);
            }
            else if (number <= ushort.MaxValue)
            {
                Write(0xcd, number, 2);
            }
            else if (number <= uint.MaxValue)
            {
                Write(0xce, number, 4);
            }
            else
            {
                Write(0xcf, number, 8);
            }
        }

        private void WriteRaw(byte[] value, int fixCode, int fixLimit, int code8, int code16)
        {
            WriteLength(value.Length, fixCode, fixLimit, code8, code16);
            body.Write(value, 0, value.Length);
        }

        /// <summary>
        /// Writes the header of an array, str or bin: the fix form below fixLimit, else the 8-bit
        /// form (code8, none when 0), the 16-bit form (code16) or the 32-bit form (code16 + 1).
        /// </summary>
        private void WriteLength(int length, int fixCode, int fixLimit, int code8, int code16)
        {
            if (length < fixLimit)
            {
                body.WriteByte((byte)(fixCode | length));
            }
            else if (code8 != 0 && length <= byte.MaxValue)
            {
                Write(code8, (ulong)length, 1);
            }
            else if (length <= ushort.MaxValue)
            {
                Write(code16, (ulong)length, 2);
            }
            else
            {
                Write(code16 + 1, (ulong)length, 4);
            }
        }

        /// <summary>
        /// Writes the format code, then the low size bytes of value, big-endian.
        /// </summary>
        private void Write(int code, ulong value, int size)
        {
            body.WriteByte((byte)code);
            for (int i = size - 1; i >= 0; i--)
            {
                body.WriteByte((byte)(value >> (8 * i)));
            }
        }
    }
}
