using WinBioNET.Enums;

namespace Torlanex.Warpper
{
    /// <summary>
    /// How one enrollment capture ended, as reported to the EnrollCompleteCallback.
    /// </summary>
    public enum CaptureSampleStatus
    {
        /// <summary>
        /// A usable capture; also reported for the last one, whose code is Ok.
        /// </summary>
        MoreData,
        BadCapture,
        Error,
        /// <summary>
        /// The capture after a MoreData result could not be started.
        /// </summary>
        MoreDataRecalError,
        /// <summary>
        /// The capture after a bad capture could not be started.
        /// </summary>
        BadCaptureRecallError,
        /// <summary>
        /// Any other code ended the asynchronous enrollment.
        /// </summary>
        CantProcessError
    }

    /// <summary>
    /// Called by Fingerprint for each capture of an enrollment.
    /// </summary>
    public delegate void EnrollCompleteCallback(WinBioErrorCode hr, WinBioRejectDetail rejectDetail, CaptureSampleStatus status);
}
