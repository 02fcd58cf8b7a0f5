using System;
using System.Runtime.InteropServices;
using Torlanex.Warpper;

namespace Torlanex.TestCore
{
    /// <summary>
    /// Reply of the firmware, internal and algorithm version steps.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class VersionReceiveData : ReceiveData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string Version;
    }

    /// <summary>
    /// Reply of the sensor info step.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class SensorInfoReceiveData : ReceiveData
    {
        public UInt32 ChipId;
        public SensorType Type;
        public UInt16 SensorRow;
        public UInt16 SensorCol;
        public Int32 FrameSize;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] Id;

        public string IdHexString => Id == null ? null : BitConverter.ToString(Id).Replace("-", "");
    }

    /// <summary>
    /// Reply of the dynamic params step: the unit's thresholds and what it supports.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class DynamicParamsReceiveData : ReceiveData
    {
        public UInt16 Quality;
        public UInt16 Coverage;

        /// <summary>
        /// 1: SGX environment, 0: not, other: unknown
        /// </summary>
        public UInt16 SGX_Env;
        public UInt16 Support_FRR;

        ushort supportGPIO;
        ushort outputRawData;
        ushort isNeedPreProcessor;
        ushort supportCalibrateParameter;
        ushort isNewUnifiedCode;
        ushort isSupportFullGPIOTest;
        ushort isEnrollFull;

        public bool SupportGPIO => supportGPIO == 1;
        public bool OutputRawData => outputRawData == 1;
        public bool IsNeedPreProcessor => isNeedPreProcessor == 1;
        public bool SupportCalibrateParameter => supportCalibrateParameter == 1;
        public bool IsNewUnifiedCode => isNewUnifiedCode == 1;
        public bool IsSupportFullGPIOTest => isSupportFullGPIOTest == 1;
        public bool IsEnrollFull => isEnrollFull == 1;
    }
}
