using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using WinBioNET.Enums;

namespace Torlanex.TestCore
{
    /// <summary>
    /// Base of the data exchanged with the unit through Fingerprint.ControlUnit. Subclasses are
    /// sequential-layout classes whose fields are the raw control buffer, base fields first.
    /// SendData to bytes: <c>byte[] buffer = sendData.ToBytes();</c> (the marshalled fields).
    /// Bytes to ReceiveData: <c>T data = ExchangeBase.FromBytes&lt;T&gt;(receiveBuffer);</c> (a buffer longer
    /// than T is read up to T's size, a shorter one as if zero-filled).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class ExchangeBase
    {
        /// <summary>
        /// Marshals the fields of this object into a new buffer.
        /// </summary>
        public byte[] ToBytes()
        {
            byte[] buffer = new byte[Marshal.SizeOf(this.GetType())];
            IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
            try
            {
                Marshal.Copy(buffer, 0, ptr, buffer.Length);
                Marshal.StructureToPtr(this, ptr, false);
                Marshal.Copy(ptr, buffer, 0, buffer.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return buffer;
        }

        /// <summary>
        /// Unmarshals a buffer into a new <typeparamref name="T"/>.
        /// </summary>
        public static T FromBytes<T>(byte[] buffer) where T : ExchangeBase, new()
        {
            T data = new T();
            int size = Marshal.SizeOf(typeof(T));
            byte[] raw = new byte[size];
            Array.Copy(buffer, raw, Math.Min(size, buffer.Length));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(raw, 0, ptr, size);
                Marshal.PtrToStructure(ptr, data);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }

        /// <summary>
        /// Lists the public fields and properties, for the debug log.
        /// </summary>
        public override string ToString()
        {
            var values = this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => new { f.Name, Value = f.GetValue(this) })
                .Concat(this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => new { p.Name, Value = p.GetValue(this) }))
                .Select(v => $"{v.Name}: {(v.Value is byte[] bytes ? BitConverter.ToString(bytes) : v.Value)}");
            return $"{this.GetType().Name} {{ {string.Join(", ", values)} }}";
        }
    }

    /// <summary>
    /// Data sent to the unit; starts with the step's control type.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class SendData : ExchangeBase
    {
        public ControlType ControlType;
    }

    /// <summary>
    /// Data received from the unit; starts with the step's control type and the outcome.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class ReceiveData : ExchangeBase
    {
        public ControlType ControlType;
        public WinBioErrorCode OperationStatus;
    }
}
