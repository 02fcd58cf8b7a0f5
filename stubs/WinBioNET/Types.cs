// Stand-in for the WinBioNET wrapper's small types and for the Windows Biometric Service's settings and state.
// What the simulated unit answers is read from files in WINBIO_STUB_DIR (see README.md, "Preparing what the unit answers").
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Principal;
using WinBioNET.Enums;

namespace WinBioNET
{
    /// <summary>
    /// Handle of an open session; the default value is invalid.
    /// </summary>
    public struct WinBioSessionHandle
    {
        internal int Value;

        public bool IsValid => Value != 0;

        public void Invalidate()
        {
            Value = 0;
        }
    }

    /// <summary>
    /// A WINBIO_IDENTITY: a template GUID or an account SID.
    /// </summary>
    public class WinBioIdentity
    {
        public WinBioIdentityType Type { get; set; }

        public Guid TemplateGuid { get; set; }

        public int AccountSidSize { get; set; }

        public SecurityIdentifier AccountSid { get; set; }

        /// <summary>
        /// Reads the 76-byte native block: uint type, then the 72-byte union (GUID, or uint size and SID bytes).
        /// </summary>
        public static WinBioIdentity FromBytes(byte[] data)
        {
            var identity = new WinBioIdentity { Type = (WinBioIdentityType)BitConverter.ToUInt32(data, 0) };
            if (identity.Type == WinBioIdentityType.TemplateGuid)
            {
                identity.TemplateGuid = new Guid(data.Skip(4).Take(16).ToArray());
            }
            else if (identity.Type == WinBioIdentityType.Sid)
            {
                identity.AccountSidSize = (int)BitConverter.ToUInt32(data, 4);
                identity.AccountSid = new SecurityIdentifier(data, 8);
            }

            return identity;
        }

        internal byte[] ToBytes()
        {
            var data = new byte[76];
            BitConverter.GetBytes((uint)Type).CopyTo(data, 0);
            TemplateGuid.ToByteArray().CopyTo(data, 4);
            return data;
        }
    }

    public class WinBioException : Exception
    {
        public WinBioException(string message)
            : this((WinBioErrorCode)unchecked((int)0x80004005), message)
        {
        }

        internal WinBioException(WinBioErrorCode errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public WinBioErrorCode ErrorCode { get; }
    }

    /// <summary>
    /// One biometric unit, as EnumBiometricUnits lists it.
    /// </summary>
    public class WinBioUnitSchema
    {
        public int UnitId { get; internal set; }

        public string DeviceInstanceId { get; internal set; }
    }

    public delegate void WinBioEnrollCaptureCallback(IntPtr enrollCallbackContext, WinBioErrorCode operationStatus, WinBioRejectDetail rejectDetail);

    public delegate void WinBioVerifyCallback(IntPtr verifyCallbackContext, WinBioErrorCode operationStatus, int unitId, bool match, WinBioRejectDetail rejectDetail);

    public delegate void WinBioIdentifyCallback(IntPtr identifyCallbackContext, WinBioErrorCode operationStatus, int unitId, IntPtr identity, WinBioBiometricSubType subFactor, WinBioRejectDetail rejectDetail);

    public static class WinBioDatabaseId
    {
        /// <summary>
        /// The database of the system pool.
        /// </summary>
        public static readonly Guid Default = new Guid("BC7263C3-A7CE-49F3-8EBF-D47D74863CC6");
    }

    public static class WinBioConfiguration
    {
        /// <summary>
        /// Folder the simulated unit reads its answers from: WINBIO_STUB_DIR, else &lt;temp&gt;/winbio-stub.
        /// </summary>
        internal static string StubDirectory
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("WINBIO_STUB_DIR");
                return Directory.CreateDirectory(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "winbio-stub") : dir).FullName;
            }
        }

        /// <summary>
        /// Path of a template database file; {0} is the database id.
        /// </summary>
        public static string PrivateWinBioDatabasePath => Path.Combine(StubDirectory, "Database", "{0}.DAT");
    }

    /// <summary>
    /// The biometric service: running at start unless a 'service-stopped' file is present then.
    /// </summary>
    public static class PrivatePoolConfiguration
    {
        private static bool? running;

        internal static bool Running => running ?? (running = !File.Exists(Path.Combine(WinBioConfiguration.StubDirectory, "service-stopped"))).Value;

        public static bool CheckServiceStatus(string serviceName)
        {
            return Running;
        }

        public static void StartService(string serviceName)
        {
            running = true;
        }

        public static void StopService(string serviceName)
        {
            running = false;
        }
    }

    public static class Extension
    {
        public static void ForEach<T>(IEnumerable source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }
    }
}
