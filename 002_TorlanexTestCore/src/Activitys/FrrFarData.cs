/*
 * Holds the fixed-layout request and reply records of the FRR/FAR, picture import, parameter,
 * capture and template steps, each deriving from SendData or ReceiveData. Every class uses
 * sequential layout, so when marshalled its fields keep their declared order, and strings and
 * arrays take a fixed number of slots whatever their content. Reordering, retyping or resizing a
 * field changes the bytes exchanged with the unit.
 */
using System;
using System.Runtime.InteropServices;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    #region FAR / FRR

    /// <summary>
    /// One FAR/FRR verify of a sample file against a template identity, or the clean-up (Clean).
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class FrrFarSendData : SendData
    {
        FarFrrActionType actionType;

        /// <summary>
        /// ByValTStr with the Unicode charset makes this a field of exactly MAX_PATH UTF-16
        /// characters; a longer path is cut to fit with its terminating null, and a shorter one is
        /// padded.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TestConfig.MAX_PATH)]
        public string FileName;

        public Guid Identity;
        /// <summary>
        /// The two flags are stored as 16-bit words and reached only through the bool properties
        /// below.
        /// </summary>
        ushort useNewTemplate;
        ushort clean;

        /// <summary>
        /// Reads true only for exactly 1, so any other nonzero word reads false; writing true
        /// stores 1 and false stores 0.
        /// </summary>
        public bool UseNewTemplate { get { return useNewTemplate == 1; } set { useNewTemplate = (ushort)(value ? 1 : 0); } }

        public bool Clean { get { return clean == 1; } set { clean = (ushort)(value ? 1 : 0); } }
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class FrrFarReceiveData : ReceiveData
    {
        public TestResult Result;
        public FarFrrErrorCode ErrorCode;

        //Preprocessor and identify details
        public UInt16 Quality;
        public UInt16 Coverage;
        public Int32 PreProcessorRet;
        public UInt16 FeatureNum;
        public UInt16 LastOverlapRatio;
        public UInt16 OverlapRatio;
        public Int16 RecogSocre;
        public Int16 UpdateValue;
        public Int16 ReplaceIndexValue;
        public Int16 CacheTemplateNum;
        public Int16 ExtraTemplateNum;

        //Set by the FAR/FRR activities for the report
        public Guid Identity;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TestConfig.MAX_PATH)]
        public string FileName;
    }

    #endregion

    #region ImportPicAsTemplate

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class ImportPicAsTemplateSendData : SendData
    {
        public ImportPicActionType ActionType;
        public Int16 MaxNum;
        public byte SubType;

        /// <summary>
        /// The same fixed MAX_PATH Unicode field as the FRR/FAR file name, so a longer picture path
        /// is truncated when marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TestConfig.MAX_PATH)]
        public string PicturePath;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class ImportPicAsTemplateReceiveData : ReceiveData
    {
        public Guid Identity;
        public UInt16 Quality;
        public UInt16 Coverage;
        public Int32 PreProcessorRet;

        //Set by ImportPictureAsTemplateActivity when an action fails
        public ImportPicActionType ErrorAction;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = TestConfig.MAX_PATH)]
        public string ErrorFileName;
    }

    #endregion

    #region ParametersSetting

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class ParametersSettingSendData : SendData
    {
        public Int32 TemplateMaxNum;
    }

    #endregion

    #region EnterCaptureSample

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class EnterCaptureSampleSendData : SendData
    {
        public UInt16 IsLeaveCapture;
    }

    #endregion

    #region Template

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class TemplateSendData : SendData
    {
        public TemplateActionType ActionType;
    }

    /// <summary>
    /// One page of the unit's templates: TemplateSize entries of TotalTemplateSize.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public class TemplateReceiveData : ReceiveData
    {
        public const int MAX_TEMPLATE = 16;

        public UInt16 TotalTemplateSize;
        public UInt16 TemplateSize;

        /// <summary>
        /// TemplateGuid and SubType are parallel arrays of MAX_TEMPLATE slots, and entry i of each
        /// describes the same template. Only the first TemplateSize entries belong to this page, so
        /// with TotalTemplateSize 20 one page holds at most 16 and the rest need at least one more
        /// page.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_TEMPLATE)]
        public Guid[] TemplateGuid;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = MAX_TEMPLATE)]
        public WinBioBiometricSubType[] SubType;
    }

    #endregion
}
