/*
 * Shared enumerations for the test core: run and overall result states, the error bitmask, log
 * levels, the ControlType codes that SendData and ReceiveData carry to and from the unit, and
 * per-test step and action codes.
 */
using Torlanex.TestCore.Activitys;
using System;
using System.Linq;

namespace Torlanex.TestCore
{
    public enum RunStatus
    {
        Start=0,
        Cancel,
        Stop
    }

    /// <summary>
    /// A bitmask accumulated with |= across activities. Members are listed out of numeric order, so
    /// a member's value, not its position, decides its bit.
    /// </summary>
    [Flags]
    public enum ErrorFlag : uint
    {
        Undefine = 0,
        OTP = 1 << 0,
        SPI = 1 << 1,
        Reset = 1 << 2,
        OpenShort = 1 << 3,
        FlatEnd = 1 << 4,
        GPIO = 1 << 8,
        CaliParameter = 1 << 9,
        /// <summary>
        /// Speed, quality and scenario take bits 5 to 7, between FlatEnd at bit 4 and GPIO at bit
        /// 8.
        /// </summary>
        Speed = 1 << 5,
        Quality = 1 << 6,
        Scenario = 1 << 7,

        FAR = 1 << 15,
        FRR = 1 << 16,

        DriverVer = 1 << 20,
        FWVersion = 1 << 21,
        AlgVer = 1 << 22,
        InterVer = 1 << 23,
        SensorInfo = 1 << 24,

        EngineInit = 1 << 25,
        SensorInit = 1 << 26,
        AppError = 1 << 28,
        FpNotFoundOrError = 1 << 29,
        /// <summary>
        /// VbsConnect is bit 10, listed last but numerically just above CaliParameter.
        /// </summary>
        VbsConnect = 1 << 10
    }

    public enum TestResult
    {
        Unknown = 0,
        Pass = 1,
        Fail = 2
    }

    [Flags]
    public enum GlobalTestResult : uint
    {
        Undefine = 0,
        Success =  1 << 0,
        Failed = 1 << 1,
        /// <summary>
        /// Equals 3, with both bits set, so a result that both succeeded and failed reads as
        /// partial.
        /// </summary>
        PartialSuccess = Success | Failed,
        Cancel = 1 << 3
    }

    [Flags]
    public enum TestType
    {
        FRRFAR = 1 << 0,
        MPTest = 1 << 1,
        UnitTest = 1 << 2,
        /// <summary>
        /// Equals 7, combining all three test types.
        /// </summary>
        All = FRRFAR | MPTest | UnitTest,
    }

    public enum LogLevel
    {
        /// <summary>
        /// The members below are aliases that share these four values. Converting an alias to a
        /// string may therefore produce any name that has the same value.
        /// </summary>
        Inforamtion,
        Success,
        Warning,
        Error,
        Normal = Inforamtion,
        Info = Inforamtion,
        LOG_INFO = Inforamtion,
        LOG_WARN = Warning,
        LOG_ERROR = Error,
        LOG_COMPLETED = Success
    }
    public enum DriverEnviroment
    {
        REE = 0x01,
        TEE = 0x02
    }
    public enum CustomerType
    {
        Torritix,
        Valbevia,
        HP,
        BRIVERIA,
        Galvorio,
        Dell,
        /// <summary>
        /// Every other member takes its implicit value, counting from 0 in declaration order.
        /// Unknown is pinned to 255.
        /// </summary>
        Unknown = 255
    }
    public enum DataBlockType
    {
        Image = 0x01,
        Base = 0x02,
        Raw = 0x03,
        BrokenPointer = 0x04,
        SampleHeader = 0x05
    }
    public enum ExportFormat
    {
        CompatibleFormat = 0,
        NewFormat = 1
    }

    /// <summary>
    /// These numbers are the ControlType field that heads every SendData and ReceiveData buffer.
    /// Changing a value changes what is sent to and matched from the unit.
    /// </summary>
    public enum ControlType
    {
        [MustExecute]
        Unknown = -1,
        [MustExecute]
        FirmwareVersion = 1,
        [MustExecute]
        InternalVersion = 2,
        [MustExecute]
        AlgorithmVersion = 3,
        DriverVersion = 4,
        [MustExecute]
        SensorInfo = 5,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        Template = 6,
        [MustExecute]
        DynamicParams = 7,
        VBSConnect = 8,

        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.MPTest)]
        Reset = 20,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.MPTest)]
        SPI = 22,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.MPTest)]
        PixelOpenShort = 23,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.MPTest)]
        FlatEnd = 24,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.MPTest), MustExecute]
        CheckOTP = 28,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.MPTest)]
        Performance = 29,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.MPTest)]
        GPIO = 30,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.MPTest)]
        CalibrateParameter=31,
        
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        FAR = 50,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        FRR = 51,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        SetRootPath = 52,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        FarFrrMessage = 53,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        FARFRR = 54,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        ImportPicAsTemplate = 55,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        EnterCaptureSample = 56,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        FetchSampleData = 57,
        [MustExecute]
        ParametersSetting = 58,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        Preprocessor = 59,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        RestoreBase = 65,
        [Torlanex.TestCore.TestTypeAttribute(Type = TestType.FRRFAR)]
        PreprocessorImageForExport = 66,

        [MustExecute]
        FDTDown = 60,

        [TestTypeAttribute(Type = TestType.All)]
        UserDefine = 90,
        [MustExecute]
        Initialization = 32767,

        [TestTypeAttribute(Type = TestType.UnitTest)]
        UnitTest = 65535,
        /// <summary>
        /// Values above 65535 need the full int width of the enum, which the marshalled ControlType
        /// field keeps.
        /// </summary>
        [TestTypeAttribute(Type = TestType.UnitTest)]
        QueryTestResult = 65536,

        [TestTypeAttribute(Type = TestType.UnitTest)]
        IntegrationTest = 131071
    }

        public enum TemplateActionType
        {
            QueryGuid = 0,
            QuerySize = 1,
            Export = 2,
            Import = 3
        }

    public enum FarFrrActionType
    {
        Start = 1,
        Cancel = 2
    }
    public enum FarFrrErrorCode
    {
        Unknown = 0,
        Ok = 1,
        NotFoundTemplate = 2,
        TemplateCRCFailed = 3,
        TemplateUnpackFailed = 4,
        IdentityEnclaveFalse = 5,
        IdentityToShort = 6,
        IdentityPoorQuality = 7,
    }

    public enum CalibrateParameterActionType
    {
        Base,
        Image,
        Result,
        Cleanup,
       FdtDown,
    }
    public enum ImportPicActionType
    {
        Start = 1,
        Enrollment = 2,
        Commit = 3,
        Clean = 4
    }
    public enum FlatEndTestStep
    {
        Base =0,
        WaitForFlat,
        ImageFDTdown,
        Result,
        Clean

    }
    public enum PixelOpenShortTestStep
    {
        BeforeDACChange,
        UpdateDAC,
        AfterDACChange,
        BackToOriginal,
        Result,
        Clean
    }
    /// <summary>
    /// Values 0 to 2 are used directly as indices into PerformanceActivity's step array, so
    /// reordering or adding members changes which activity each index holds.
    /// </summary>
    public enum PerformanceTestStep
    {
        Start,
        Identify,
        Result
    }

}
