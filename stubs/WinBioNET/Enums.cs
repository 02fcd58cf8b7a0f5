// Stand-in for the enums of the WinBioNET wrapper (WinBioNET.Enums): only the names the project uses.
namespace WinBioNET.Enums
{
    /// <summary>
    /// Result codes; every success name is 0, and other raw HRESULTs pass through by casting.
    /// </summary>
    public enum WinBioErrorCode
    {
        Ok = 0,
        S_OK = 0,
        Success = 0,
        MoreData = 0x00090001,
        WINBIO_E_BAD_CAPTURE = unchecked((int)0x80098008),
        WINBIO_E_FP_OP_WAIT_SENSOR = unchecked((int)0x80098100),
        None = -1,
        InvalidHandle = unchecked((int)0x80070006),
        ParameterError = unchecked((int)0x80070057),
        CaptureError = 0x11111111,
    }

    public enum WinBioComponent
    {
        Sensor = 1,
        Engine = 2,
        Coverage,
        BioServer,
        NORDALIA,
        PsFw,
        Trustzone,
        Driver,
        Fingerprint,
        WINBIO_COMPONENT_SENSOR_UNIT,
        WINBIO_COMPONENT_SENSOR = Sensor,
    }

    public enum WinBioPoolType
    {
        System = 1,
        Private = 2,
        WINBIO_POOL_SYSTEM = System,
    }

    /// <summary>
    /// Finger of a template: right hand 1-5, left hand 6-10 (thumb to little finger).
    /// </summary>
    public enum WinBioBiometricSubType : byte
    {
        WINBIO_FINGER_RIGHT_THUMB = 1,
        WINBIO_FINGER_RIGHT_INDEX = 2,
        WINBIO_FINGER_RIGHT_MIDDLE = 3,
        WINBIO_FINGER_RIGHT_LITTLE = 5,
        WINBIO_FINGER_LEFT_THUMB = 6,
        WINBIO_FINGER_LEFT_INDEX = 7,
        WINBIO_FINGER_LEFT_MIDDLE = 8,
        WINBIO_FINGER_LEFT_LITTLE = 10,
        LhIndexFinger = WINBIO_FINGER_LEFT_INDEX,
    }

    public enum WinBioRejectDetail
    {
        None = 0,
        NONE = 0,
        SENSOR_MESSY_CONTACT_DETECTED = 11,
    }

    public enum WinBioIdentityType
    {
        TemplateGuid = 2,
        Sid = 3,
    }

    public enum WinBioSessionFlag
    {
        RawData = 0x00000001,
        Basic = 0x00010000,
    }

    public enum WinBioBiometricType
    {
        Fingerprint = 0x00000008,
    }
}
