using System;
using System.Runtime.InteropServices;

namespace Torlanex.Warpper
{
    internal static class MarshalConversion
    {
        /// <summary>
        /// Copies length bytes of native memory, starting offset bytes past ptr, into a new array.
        /// </summary>
        public static byte[] ReadBytes(IntPtr ptr, int offset, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy(ptr + offset, bytes, 0, length);
            return bytes;
        }
    }
}
