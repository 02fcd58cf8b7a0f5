/*
 * Holds the fixed-layout request and reply records of the MP test steps: OTP check, reset, SPI
 * chip ID, pixel open/short, flat-end, performance, calibration and user-defined requests. Fields
 * keep their declared order when marshalled, and every array takes its full declared size, so the
 * unit's layout must match field for field. Some reply classes end with fields that the activities
 * fill in after decoding rather than the unit.
 */
using System;
using System.Runtime.InteropServices;

namespace Torlanex.TestCore.Activitys
{
    #region CheckOTP

    /// <summary>
    /// Reply of the OTP check (older firmware), also what CheckOTPActivity hands on.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestCheckOTPReceiveData : ReceiveData
    {
        public TestResult Result;

        /// <summary>
        /// This older reply carries no length, so all 64 bytes come back whatever the OTP's real
        /// size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] OTP;
    }

    /// <summary>
    /// Reply of the OTP check when the firmware runs the unified code: OTP holds OtpSize valid bytes.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestCheckOTPReceiveDataForNewCode : ReceiveData
    {
        public TestResult Result;
        /// <summary>
        /// Tells how many of OTP's 64 bytes are valid; with 32, bytes 32 to 63 are not part of the
        /// OTP.
        /// </summary>
        public UInt16 OtpSize;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] OTP;
    }

    #endregion

    #region Reset

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestResetSendData : SendData
    {
        public UInt16 ResetTarget;
        public UInt16 ResetValueOfIntReg;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestResetReceiveData : ReceiveData
    {
        public UInt16 ValueOfIntReg;
    }

    #endregion

    #region SPI

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestSPISendData : SendData
    {
        public UInt16 ChipIDAddress;
        public UInt16 ChipIDLen;
        public UInt32 ChipIDexpectedValue;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestSPIReceiveData : ReceiveData
    {
        public UInt32 ChipId;
    }

    #endregion

    #region PixelOpenShort

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestPixelOpenShortSendData : SendData
    {
        public PixelOpenShortTestStep Step;
        public UInt16 Tcode_Reg;
        public UInt16 DAC_Reg;
        public UInt16 AvgDiffUpLimit;
        public UInt16 AvgDiffLowLimit;
        public UInt16 Thre;
        public UInt16 ThreNum;
        public Int32 CommonFrameSize;
        public UInt16 CommonSensorCol;
        public UInt16 CommonSensorRow;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestPixelOpenShortReceiveData : ReceiveData
    {
        public TestResult Result;
        public UInt32 DefectPixelCount;
    }

    #endregion

    #region FlatEnd

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestFlatEndSendData : SendData
    {
        public FlatEndTestStep TestStep;
        public UInt16 BaseNum;
        public UInt16 FlatEndNum;
        public UInt16 UseFlatEndNum;

        //Bad pixel thresholds
        public UInt16 Total;
        public UInt16 Local;
        public UInt16 LocalWorst;

        public Int32 FrameSize;
        public UInt16 SensorCol;
        public UInt16 SensorRow;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestFlatEndReceiveData : ReceiveData
    {
        /// <summary>
        /// The counts after Result carry the same names as the request's thresholds, one count per
        /// threshold.
        /// </summary>
        public TestResult Result;

        //Bad pixel numbers
        public UInt16 Total;
        public UInt16 Local;
        public UInt16 LocalWorst;
    }

    #endregion

    #region Performance

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestPerformanceSendData : SendData
    {
        public PerformanceTestStep TestStep;
        public UInt16 EnrollThreTime;    //Performance Test
        public UInt16 ImageQualityThre;  //Quality Test
        public UInt16 ImageCoverageThre; //Scenario Test
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestPerformanceReceiveData : ReceiveData
    {
        /// <summary>
        /// Each time comes as whole seconds plus a microsecond part, so 2 seconds and 500000
        /// microseconds mean 2.5 seconds.
        /// </summary>
        public UInt32 CaptureTime_Seconds;
        public UInt32 CaptureTime_MicroSeconds;
        public UInt32 EnrollTime_Seconds;
        public UInt32 EnrollTime_MicroSeconds;
        public UInt16 Quality;
        public UInt16 Coverage;

        /// <summary>
        /// 0: the touch was identified
        /// </summary>
        public UInt16 Identified;

        //Worked out by PerformanceActivity, not sent by the unit
        public UInt32 EnrollTime;
        public TestResult SpeedResult;
        public TestResult QualityResult;
        public TestResult ScenarioResult;
    }

    #endregion

    #region CalibrateParameter

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestCalibrateParameterSendData : SendData
    {
        public CalibrateParameterActionType ActionType;
        public Int32 FrameSize;
        public UInt16 SensorCol;
        public UInt16 SensorRow;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class MPTestCalibrateParameterReceiveData : ReceiveData
    {
        public UInt16 AvgBaseRawData;
        public UInt16 AvgTouchRawData;
        public UInt16 MinTouchRawData;
    }

    #endregion

    #region UserDefine (GPIO)

    /// <summary>
    /// A user-defined request: Length bytes of Data (a MsgPack packet).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class UserDefineSendData : SendData
    {
        /// <summary>
        /// The fixed buffer size in both the request and UserDefineReceiveData, so no request can
        /// carry more than 256 bytes.
        /// </summary>
        public const int MAX_DATA = 256;

        public UInt32 Length;

        /// <summary>
        /// Always a full MAX_DATA buffer when marshalled; only its first Length bytes are the
        /// request.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_DATA)]
        byte[] data = new byte[MAX_DATA];

        /// <summary>
        /// The request bytes; setting them also sets Length.
        /// </summary>
        public byte[] Data
        {
            get
            {
                // Returns a copy of the first Length bytes, so changing the result leaves the
                // request unchanged; Length must stay at most MAX_DATA, or Array.Copy throws.
                byte[] value = new byte[Length];
                Array.Copy(data, value, value.Length);
                return value;
            }
            set
            {
                // A fresh zeroed buffer drops the tail of any longer earlier value: setting 10
                // bytes after 200 leaves bytes 10 to 255 zero, not stale.
                data = new byte[MAX_DATA];
                // A value longer than MAX_DATA, or a null one, makes Array.Copy throw before
                // Length changes.
                Array.Copy(value, data, value.Length);
                Length = (UInt32)value.Length;
            }
        }
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class UserDefineReceiveData : ReceiveData
    {
        public UInt32 Length;

        /// <summary>
        /// Sized from the request's MAX_DATA, so a reply arrives in the same 256-byte buffer, with
        /// Length telling how much of it is the reply.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = UserDefineSendData.MAX_DATA)]
        public byte[] Data;
    }

    #endregion
}
