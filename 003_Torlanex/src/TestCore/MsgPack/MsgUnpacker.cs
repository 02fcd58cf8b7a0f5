using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Torlanex.TestCore.MsgPack
{
    /// <summary>
    /// Reads a packet that MsgPacker wrote: one MessagePack array whose elements it queues. Bytes
    /// after that array (the zero fill of a receive buffer) are not read. A str or bin element is
    /// queued as its content, any other element as its whole encoding.
    /// </summary>
    public class MsgUnpacker
    {
        private enum Kind
        {
            Integer,
            Signed,
            Raw,
            Array
        }

        public Queue<byte[]> ElementsQueue { get; } = new Queue<byte[]>();

        public static MsgUnpacker FromBytes(byte[] buffer)
        {
            var unpacker = new MsgUnpacker();
            int index = 0;
            ReadHeader(buffer, ref index, out ulong count);
            for (ulong i = 0; i < count; i++)
            {
                int start = index;
                if (ReadHeader(buffer, ref index, out ulong length) == Kind.Raw)
                {
                    start = index;
                    index += (int)length;
                }
                else
                {
                    index = start;
                    Skip(buffer, ref index);
                }

                var element = new byte[index - start];
                Array.Copy(buffer, start, element, 0, element.Length);
                unpacker.ElementsQueue.Enqueue(element);
            }
            return unpacker;
        }

        /// <summary>
        /// True when every element of the packet has been taken.
        /// </summary>
        public bool IsEmpty()
        {
            return ElementsQueue.Count == 0;
        }

        /// <summary>
        /// Takes the next element as an integer of type T.
        /// </summary>
        public T Denqueue<T>()
        {
            int index = 0;
            return ParserCore<T>(ElementsQueue.Dequeue(), ref index);
        }

        public T[] DequeueArray<T>()
        {
            return ParserArrayCore<T>(ElementsQueue.Dequeue());
        }

        /// <summary>
        /// Reads the integer at index as T and moves index past it.
        /// </summary>
        internal T ParserCore<T>(byte[] buffer, ref int index)
        {
            var kind = ReadHeader(buffer, ref index, out ulong value);
            if (kind == Kind.Raw || kind == Kind.Array)
            {
                throw new InvalidDataException("MsgPack element is not an integer");
            }
            return (T)Convert.ChangeType(kind == Kind.Signed ? (object)(long)value : value, typeof(T));
        }

        /// <summary>
        /// A byte array element is the content of a bin; any other is an array of integers.
        /// </summary>
        internal T[] ParserArrayCore<T>(byte[] buffer)
        {
            if (typeof(T) == typeof(byte))
            {
                return (T[])(object)buffer;
            }

            int index = 0;
            ReadHeader(buffer, ref index, out ulong count);
            var result = new T[count];
            for (ulong i = 0; i < count; i++)
            {
                result[i] = ParserCore<T>(buffer, ref index);
            }
            return result;
        }

        /// <summary>
        /// Reads an array of str or bin items as text, without the trailing NULs.
        /// </summary>
        internal string[] ParserStringArrayCore(byte[] buffer, Encoding encoding)
        {
            int index = 0;
            ReadHeader(buffer, ref index, out ulong count);
            var result = new string[count];
            for (ulong i = 0; i < count; i++)
            {
                ReadHeader(buffer, ref index, out ulong length);
                result[i] = encoding.GetString(buffer, index, (int)length).TrimEnd('\0');
                index += (int)length;
            }
            return result;
        }

        private static void Skip(byte[] buffer, ref int index)
        {
            var kind = ReadHeader(buffer, ref index, out ulong value);
            if (kind == Kind.Raw)
            {
                index += (int)value;
            }
            else if (kind == Kind.Array)
            {
                for (ulong i = 0; i < value; i++)
                {
                    Skip(buffer, ref index);
                }
            }
        }

        /// <summary>
        /// Reads the format code at index and what follows it up to the content: value is the
        /// integer (a signed one as its 64-bit pattern) or the length of a str, bin or array.
        /// </summary>
        private static Kind ReadHeader(byte[] buffer, ref int index, out ulong value)
        {
            int code = buffer[index++];
            if (code < 0x80)
            {
                value = (ulong)code;
                return Kind.Integer;
            }
            if (code >= 0xe0)
            {
                value = (ulong)(sbyte)code;
                return Kind.Signed;
            }
            if ((code & 0xf0) == 0x90)
            {
                value = (ulong)(code & 0x0f);
                return Kind.Array;
            }
            if ((code & 0xe0) == 0xa0)
            {
                value = (ulong)(code & 0x1f);
                return Kind.Raw;
            }
            switch (code)
            {
                case 0xcc: case 0xcd: case 0xce: case 0xcf:
                    value = ReadBigEndian(buffer, ref index, 1 << (code - 0xcc));
                    return Kind.Integer;
                case 0xd0: case 0xd1: case 0xd2: case 0xd3:
                    int shift = 64 - (8 << (code - 0xd0));
                    value = (ulong)((long)(ReadBigEndian(buffer, ref index, 1 << (code - 0xd0)) << shift) >> shift);
                    return Kind.Signed;
                case 0xc4: case 0xc5: case 0xc6:
                    value = ReadBigEndian(buffer, ref index, 1 << (code - 0xc4));
                    return Kind.Raw;
                case 0xd9: case 0xda: case 0xdb:
                    value = ReadBigEndian(buffer, ref index, 1 << (code - 0xd9));
                    return Kind.Raw;
                case 0xdc: case 0xdd:
                    value = ReadBigEndian(buffer, ref index, code == 0xdc ? 2 : 4);
                    return Kind.Array;
            }
            throw new InvalidDataException(String.Format("MsgPack format 0x{0:X2} is not read", code));
        }

        private static ulong ReadBigEndian(byte[] buffer, ref int index, int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++)
            {
                value = (value << 8) | buffer[index++];
            }
            return value;
        }
    }
}
