/*
 * Drives one fingerprint unit through the Windows Biometric Framework via WinBioNET.
 * VerifyEnvironment or Initialization must run first: they enumerate units, start the biometric
 * service if none is found, record the vendor and product IDs and driver version once, and open a
 * session. Every later operation (enrollment, verify, identify, control commands and sample
 * capture) uses that single session field and the chosen unit id. The callback variants start an
 * asynchronous operation and block in WinBio.Wait, while the private callbacks store their outcome
 * in fields that the caller reads afterwards. Factory-test sample data comes through the injected
 * FetchSampleDataFunc and is unpacked from a MsgPack buffer.
 */
using Torlanex.TestCore.MsgPack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using WinBioNET;
using WinBioNET.Enums;

namespace Torlanex.Warpper
{
    /// <summary>
    /// Singleton that owns at most one open biometric session at a time, because OpenSession closes
    /// the previous one first; Dispose and the finalizer both end in Close.
    /// </summary>
    public sealed class Fingerprint : Singleton<Fingerprint>, IDisposable
    {
        #region consts

        /// <summary>
        /// Database id used for private-pool sessions when Initialization is not given one; the
        /// constructor copies it into _databaseId.
        /// </summary>
        public static readonly Guid DefaultDatabaseId = new Guid("BC7263C3-A7CE-49F3-8EBF-D47D74863CC6");

        public static bool IsMPTest { get; set; } = false;

        public static bool IsFRRAFRTest { get; set; } = false;

        /// <summary>
        /// The unchecked casts keep these high-bit HRESULT patterns as negative ints, so they can
        /// be compared with (int) casts of WinBioErrorCode values that the enum may not name.
        /// </summary>
        private const int WINBIO_E_BAD_CAPTURE = unchecked((int)0x80098008);
        private const int WINBIO_E_NO_MATCH = unchecked((int)0x80098005);
        private const int WINBIO_E_UNKNOWN_ID = unchecked((int)0x80098003);
        private const int WINBIO_E_NO_CAPTURE_DATA = unchecked((int)0x80098026);
        /// <summary>
        /// Status read from the factory-test sample buffer that makes FetchSampleData return early,
        /// with only OperationStatus filled in.
        /// </summary>
        private const int MINFP_ERROR_NO_SAMPLE = 0x9999995;

        #endregion consts

        #region field

        private object lockobj = new object();
        private static string logfile;
        private StreamWriter logWriter;
        private string logWriterFile;
        /// <summary>
        /// Set by the first Dispose call so that an explicit Dispose followed by the finalizer
        /// closes the session only once.
        /// </summary>
        private bool isDisposing;
        private int _unitId;
        /// <summary>
        /// Guards the one-time reading of vendor and product IDs and the driver version, so a later
        /// re-initialization on another unit keeps the first unit's values.
        /// </summary>
        private bool firstCall = true;

        /// <summary>
        /// The shared session handle used by every operation; it is replaced only in OpenSession
        /// and invalidated in Close.
        /// </summary>
        private WinBioSessionHandle session;
        private WinBioPoolType poolType;
        private Guid _databaseId;

        /// <summary>
        /// Set by Enrollment and EnrollmentCallback and invoked from both the synchronous loop and
        /// EnrollCaptureCallback, so a second enrollment replaces the previous listener.
        /// </summary>
        private EnrollCompleteCallback enrollCompleteCallback;
        /// <summary>
        /// Counts MoreData and Ok callbacks across asynchronous enrollments; nothing in this class
        /// resets it, so the logged count keeps growing across enrollments.
        /// </summary>
        private int enrollTemplateCount;
        /// <summary>
        /// A single reused result object: CaptureSample resets and returns this same instance on
        /// each call, so a caller holding an earlier result sees it overwritten.
        /// </summary>
        private CaptureSampleResult captureSampleResult;

        /// <summary>
        /// Written by verifyCallback during WinBio.Wait and read by VerifyCallback afterwards; it
        /// is set to null before each verification so that a stale result is not reused.
        /// </summary>
        private Tuple<WinBioErrorCode, int, bool, WinBioRejectDetail> verifyTuple;
        private Tuple<WinBioErrorCode, int, WinBioIdentity, WinBioRejectDetail> identityTuple;

        #endregion field

        #region pubilc  property

        public int VenderId { get; private set; } = -1;

        public int ProductId { get; private set; } = -1;

        private int maxReciveSize = 1024;

        /// <summary>
        /// Upper bound that ControlUnit waits for the native control call before it reports
        /// CaptureError.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(8);

        /// <summary>
        /// export raw image data
        /// </summary>
        public bool OutputRawData { get; set; }

        /// <summary>
        /// Selects how FetchSampleData reads the optional trailing arrays: base data plus sample
        /// header when true, broken-pointer data plus optional anti-fake data when false.
        /// </summary>
        public bool IsNeedPreProcessor { get; set; }

        /// <summary>
        /// database Id
        /// </summary>
        public Guid DatabaseId => _databaseId;

        ///// <summary>
        ///// bio interface identity
        ///// </summary>
        public WinBioIdentity CurrentUserIdentity
        {
            get
            {
                using (var current = WindowsIdentity.GetCurrent())
                {
                    return new WinBioIdentity()
                    {
                        Type = WinBioIdentityType.Sid,
                        AccountSidSize = current.User.BinaryLength,
                        AccountSid = current.User
                    };
                }
            }
        }

        /// <summary>
        /// Injected by other assembly code; TempalteCount throws NotImplementedException when it is
        /// unset.
        /// </summary>
        internal Func<int> TemplateCountFunc { get; set; }

        internal Func<List<TemplateIdentity>> TemplateIdentityFunc { get; set; }

        /// <summary>
        /// Delegates to the injected TemplateCountFunc on each read, so the value is never cached
        /// here.
        /// </summary>
        private int TempalteCount
        {
            get
            {
                if (TemplateCountFunc == null)
                {
                    throw new NotImplementedException("you should implement TemplateCountFunc func!");
                }

                return TemplateCountFunc();
            }
        }

        /// <summary>
        /// Delegates to TemplateIdentityFunc on every access; EnrollmentIdentitys depends on it and
        /// throws the same NotImplementedException when the func is unset.
        /// </summary>
        private IReadOnlyList<TemplateIdentity> TemplateIdentitys
        {
            get
            {
                if (TemplateIdentityFunc == null)
                {
                    throw new NotImplementedException("you should implement TemplateGuidFunc func!");
                }

                return TemplateIdentityFunc();
            }
        }

        public List<WinBioIdentity> EnrollmentIdentitys
        {
            get
            {
                // Builds a new list on each read, wrapping every stored Identity GUID as a
                // TemplateGuid-type WinBioIdentity.
                var identitys = new List<WinBioIdentity>();
                foreach (var item in TemplateIdentitys)
                {
                    identitys.Add(new WinBioIdentity { Type = WinBioIdentityType.TemplateGuid, TemplateGuid = item.Identity });
                }
                return identitys;
            }
        }

        /// <summary>
        /// current session
        /// </summary>
        public WinBioSessionHandle Session => session;

        /// <summary>
        /// fingerprint sensor unitid
        /// </summary>
        public int UnitId => _unitId;

        /// <summary>
        /// Set to true by CancelEnrollment and cleared at the start of each enrollment and in
        /// InitializationCore; the enrollment methods check it after capture to choose discard over
        /// commit.
        /// </summary>
        private bool DiscardEnrollment
        {
            get;
            set;
        }

        /// <summary>
        /// 批量指令接收包最大的大小
        /// 请参考Share/SystemControl.h文件的 BATCHMODE_MAX_CAPTURE_BUFF_SIZE定义
        /// </summary>
        public int MaxReciveSize
        {
            get => maxReciveSize;

            set
            {
                // Rejects sizes below 100; ControlUnit allocates a receive buffer of exactly this
                // many bytes on each call.
                if (value < 100)
                {
                    throw new ArgumentOutOfRangeException(nameof(value));
                }

                maxReciveSize = value;
            }
        }

        /// <summary>
        /// Gets the installed driver version number.
        /// </summary>
        public Version DriverVersion { get; private set; }

        /// <summary>
        /// Get the sensor's type.(need runing FingerDetect to get these infomations)
        /// </summary>
        public SensorType SensorType { get; internal set; }

        /// <summary>
        /// The sensor's id.
        /// </summary>
        public byte[] SensorId { get; internal set; }

        /// <summary>
        /// The sensor's chip id.
        /// </summary>
        public uint ChipId { get; internal set; }

        /// <summary>
        /// Mirrors poolType and reflects the pool type of the most recent OpenSession call.
        /// </summary>
        public WinBioPoolType CurrentPoolType { get; private set; }

        #endregion pubilc  property

        #region constructor
        /// <summary>
        /// Private so that instances come only through the Singleton base; it starts with the
        /// default database id.
        /// </summary>
        Fingerprint()
        {
            _databaseId = DefaultDatabaseId;
        }

        /// <summary>
        /// Finalizer path; Dispose's isDisposing flag makes a second close a no-op.
        /// </summary>
        ~Fingerprint()
        {
            Dispose();
        }
        #endregion

        #region setting and initializetion

        /// <summary>
        /// Stores the file name in a static field and returns the singleton so calls can be
        /// chained, for example SetDebugLogFile(name).VerifyEnvironment().
        /// </summary>
        public static Fingerprint SetDebugLogFile(string fileName)
        {
            logfile = fileName;
            return Instance;
        }

        /// <summary>
        /// Or you can use Start.VerifyEnvironment at started.
        /// </summary>
        /// <param name="databaseId">Unique identifier of a database containing biometric data, You can specify this value as a custom.If you set it Guid.Empty, then your database identifier is the default identifier 'BC7263C3-A7CE-49F3-8EBF-D47D74863CC6'.If you set exist identifier, then is open your private database.</param>
        /// <param name="retryCount">启动Wbio服务的重试次数，默认3次</param>
        /// <returns>Fingerprint</returns>
        public Fingerprint VerifyEnvironment(Guid? databaseId = default, int retryCount = 3)
        {
            // A non-positive retry count is rejected up front. Each try enumerates fingerprint
            // units and, if none is found, starts the service and sleeps 500 ms before retrying;
            // with the default of 3 that is at most three enumerations and 1.5 s of sleep before
            // the WinBioException.
            if (retryCount <= 0)
            {
                throw new ArgumentException(nameof(retryCount));
            }

            int currentCount = 0;
            bool isSuccess = false;

            // Service status is checked once, before the loop; the retry loop itself only restarts
            // the service while no unit is present.
            PrivatePoolConfiguration.CheckServiceStatus("WbioSrvc");
            
            for (; currentCount < retryCount; currentCount++)
            {
                var units = WinBio.EnumBiometricUnits(WinBioBiometricType.Fingerprint);
                if (units == null || units.Length == 0)
                {
                    PrivatePoolConfiguration.StartService("WbioSrvc");
                    System.Threading.Thread.Sleep(500);
                }
                else
                {
                    isSuccess = true;
                    break;
                }
            }

            if (!isSuccess)
            {
                throw new WinBioException("not found any fingerprint unit!");
            }

            // A null databaseId is passed on unchanged, so Initialization keeps the current
            // _databaseId.
            return Initialization(databaseId);
        }

        /// <summary>
        /// protect in finalizer
        /// </summary>
        public void Dispose()
        {
            // The flag is set before Close runs, so a re-entrant call during closing also returns
            // early.
            if (isDisposing)
            {
                return;
            }

            isDisposing = true;
            Close();
            // Once the session is closed explicitly, the finalizer is no longer needed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Swallows every exception from InitializationCore, writing it only to the console, and
        /// always returns this; callers must check Session.IsValid to know whether setup succeeded.
        /// </summary>
        public Fingerprint Initialization(Guid? databaseId = default, int? unitId = default)
        {
            try
            {
                InitializationCore(databaseId, unitId);
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
            }
            return this;
        }

        //解析USB,ACPI的ProductId, VendorId
        public void ParserProductId(string deviceInstanceId, out int pid, out int vid)
        {
            // Both outputs start at -1 and stay -1 for any field that is not found. For
            // "USB\VID_1234&PID_ABCD&..." the four hex digits after each tag give vid 0x1234 =
            // 4660 and pid 0xABCD = 43981; an ACPI id sets only pid from the DEV_ tag; any other
            // prefix throws NotSupportedException.
            vid = -1;
            pid = -1;

            // USB\VID_27C6&PID_XXXX&...
            // ACPI\GXTP7A80&DEV_XXXX&
            
            if (deviceInstanceId.TrimStart().StartsWith("USB"))
            {
                // IndexOf returns -1 when the tag is absent, and the pos > 0 test skips parsing in
                // that case; fewer than four characters after a tag, or non-hex digits, make
                // Substring or int.Parse throw.
                int pos = deviceInstanceId.IndexOf("VID_");
                if (pos > 0)
                {
                    vid = int.Parse(deviceInstanceId.Substring(pos + 4, 4), System.Globalization.NumberStyles.HexNumber);
                }

                pos = deviceInstanceId.IndexOf("PID_");
                if (pos > 0)
                {
                    pid = int.Parse(deviceInstanceId.Substring(pos + 4, 4), System.Globalization.NumberStyles.HexNumber);
                }
            }
            else if (deviceInstanceId.TrimStart().StartsWith("ACPI"))
            {
                int pos = deviceInstanceId.IndexOf("DEV_");
                if (pos > 0)
                {
                    pid = int.Parse(deviceInstanceId.Substring(pos + 4, 4), System.Globalization.NumberStyles.HexNumber);
                }
            }
            else
            {
                throw new NotSupportedException(String.Format("Not support device instance id, {0}", deviceInstanceId));
            }
        }

        /// <summary>
        /// Chooses the requested unit, or the first enumerated unit when none is given, reads
        /// device info on the first call only, then reopens the session on the system pool.
        /// </summary>
        private Fingerprint InitializationCore(Guid? databaseId = default, int? unitId = default)
        {
            if (databaseId.HasValue)
            {
                _databaseId = databaseId.Value;
            }

            var units = WinBio.EnumBiometricUnits(WinBioBiometricType.Fingerprint);
            if (units == null || units.Length == 0)
            {
                throw new WinBioException("not found any fingerprint unit!");
            }


            int current_unitId;
            string instanceId;
            
            // For a nullable int, default is null, so this branch runs only when the caller passed
            // a unit id; an id that is not in the enumeration throws.
            if (unitId != default)
            {
                if (!units.Any(i => i.UnitId == unitId.Value))
                {
                    throw new WinBioException(string.Format("not found unit id {0} in unit collections", unitId));
                }

                var unit = units.First(_=> { return _.UnitId == unitId; });
                WriteLog(String.Format("Device instance id: {0}", unit.DeviceInstanceId));
                instanceId = unit.DeviceInstanceId;
                current_unitId = unitId.Value;
            }
            else
            {
                WriteLog(String.Format("Device instance id: {0}", units[0].DeviceInstanceId));
                current_unitId = units[0].UnitId;
                instanceId = units[0].DeviceInstanceId;
            }

            WriteLog($"Total Unit:{units.Length}, Current UnitId: {current_unitId}");
            // The IDs and driver version come from the unit's device instance id, and only on the
            // first successful pass through here.
            if (firstCall)
            {
                int pid;
                int vid;
                ParserProductId(instanceId, out pid, out vid);
                VenderId = vid;
                ProductId = pid;

                GetDeviceVersion(instanceId);
                firstCall = false;
            }
            // _unitId must be set before OpenSession, because private-pool sessions are opened for
            // this unit only.
            _unitId = current_unitId;

            DiscardEnrollment = false;
            // No argument is passed, so initialization always opens a system-pool session.
            OpenSession();

            return this;
        }

        #endregion setting and initializetion

        #region enrollment

        /// <summary>
        /// Synchronous enrollment: it begins on _unitId, then calls EnrollCapture up to
        /// maxTemplateNum times, reporting each capture to the callback. MoreData and BadCapture
        /// keep the loop going and both count against maxTemplateNum; any other error returns false
        /// at once; Ok means the template is complete and leaves the loop. If the loop runs out
        /// without Ok, control still reaches the commit step.
        /// </summary>
        public bool Enrollment(WinBioBiometricSubType subFactor, EnrollCompleteCallback callback, int maxTemplateNum, out WinBioIdentity identity)
        {
            identity = null;
            if (!session.IsValid)
            {
                return false;
            }

            this.enrollCompleteCallback = callback;

            // These locals shadow the class constants of the same name; WINBIO_I_MORE_DATA is a
            // success-class code, so it is tested before the hr != Ok check below.
            const int WINBIO_I_MORE_DATA = 0x90001;
            const int WINBIO_E_BAD_CAPTURE = unchecked((int)0x80098008);

            WinBioErrorCode hr = WinBioErrorCode.Ok;

            WriteLog("\n[Enroll Begin]");
            
            WriteLog($"[UnitId: {_unitId}");
            hr = WinBio.EnrollBegin(session, subFactor, _unitId);
            if (hr != WinBioErrorCode.Ok)
            {
                WriteLog("[Enroll Begin] failed.\n");
                return false;
            }

            DiscardEnrollment = false;
            // Each pass blocks in EnrollCapture until the sensor gives a sample or the operation
            // is cancelled.
            for (int i = 0; i < maxTemplateNum; i++)
            {
                WinBioRejectDetail rejectDetail;

                hr = WinBio.EnrollCapture(session, out rejectDetail);
                if ((int)hr == WINBIO_I_MORE_DATA)
                {
                    WriteLog("[EC] More data required.\n");
                    if (enrollCompleteCallback != null)
                    {
                        enrollCompleteCallback(hr, rejectDetail, CaptureSampleStatus.MoreData);
                    }
                }
                else if (hr != WinBioErrorCode.Ok)
                {
                    if ((int)hr == WINBIO_E_BAD_CAPTURE)
                    {
                        WriteLog("[EC] Bad capture\n");
                        if (enrollCompleteCallback != null)
                        {
                            enrollCompleteCallback(hr, rejectDetail, CaptureSampleStatus.BadCapture);
                        }
                    }
                    else
                    {
                        if (enrollCompleteCallback != null)
                        {
                            enrollCompleteCallback(hr, rejectDetail, CaptureSampleStatus.Error);
                        }

                        return false;
                    }
                }
                else
                {
                    WriteLog("[EC] Template completed.\n");
                    // Completion is reported with the MoreData status, the same as an intermediate
                    // capture, so the callback tells the two apart only by hr being Ok.
                    enrollCompleteCallback?.Invoke(hr, rejectDetail, CaptureSampleStatus.MoreData);
                    break;
                }
            }

            // CancelEnrollment sets this flag and cancels the pending capture; the flag is checked
            // here so that a cancelled enrollment is discarded instead of committed.
            if (DiscardEnrollment)
            {
                WriteLog("[Committing] Discarding\n");
                hr = WinBio.EnrollDiscard(session);
                if (hr != WinBioErrorCode.Ok)
                {
                    WriteLog("[Discarding] failed.\n");
                }
                // A discarded enrollment always returns false, whether or not EnrollDiscard itself
                // succeeded.
                return false;
            }

            WriteLog("[Commit] Begin\n");
            try
            {
                // EnrollCommit returns false when the same template is already stored; both
                // outcomes count as success, and only an exception makes the method return false.
                if (WinBio.EnrollCommit(session, out identity))
                {
                    WriteLog("[Commit] new template commit success\n");
                }
                else
                {
                    WriteLog("[Commit] the template already exist in\n");
                }

                return true;
            }
            catch
            {
                WriteLog("[Commit] failed.\n");
                return false;
            }
        }

        /// <summary>
        /// Asynchronous enrollment: EnrollCaptureWithCallback starts the first capture,
        /// EnrollCaptureCallback re-arms itself after each MoreData or BadCapture result, and
        /// WinBio.Wait blocks until no capture is pending. The identity from the commit is not
        /// returned to the caller.
        /// </summary>
        public bool EnrollmentCallback(WinBioBiometricSubType subFactor, EnrollCompleteCallback callback)
        {
            if (!session.IsValid)
            {
                return false;
            }
            this.enrollCompleteCallback = callback;

            WriteLog("\n[Enroll Begin]");
            WriteLog($"[UnitId: {_unitId}");
            WinBioErrorCode hr = WinBio.EnrollBegin(session, subFactor, _unitId);
            if (hr != WinBioErrorCode.Ok)
            {
                WriteLog("[Enroll Begin] WinBioEnrollBegin failed.\n");
                return false;
            }

            // Cleared after EnrollBegin succeeds, so a CancelEnrollment call made during the
            // capture callbacks is what sets it before the check below.
            DiscardEnrollment = false;

            WriteLog("OK\n");

            // IntPtr.Zero is the context; the callback passes the same value on when it re-arms.
            hr = WinBio.EnrollCaptureWithCallback(session, this.EnrollCaptureCallback, IntPtr.Zero);
            if (hr != WinBioErrorCode.Ok)
            {
                WriteLog("[ECCB] WinBioEnrollCaptureWithCallback failed\n");
                return false;
            }

            WriteLog("[ECCB] Swipe sensor\n");
            // Returns when the callback chain stops re-arming: after an Ok completion, an
            // unrecoverable status, or a cancel.
            hr = WinBio.Wait(session);
            if (hr != WinBioErrorCode.Ok)
            {
                WriteLog("[ECCB] WinBioWait failed 2.\n");
                return false;
            }
            WriteLog("[ECCB] Exit.\n");

            if (DiscardEnrollment)
            {
                WriteLog("[Discard] Async IO quit, Discarding enrollment...\n");
                hr = WinBio.EnrollDiscard(session);
                if (hr != WinBioErrorCode.Ok)
                {
                    WriteLog("[Discard] failed. \n");
                }
                // As in Enrollment, a discarded enrollment returns false whether or not the discard
                // itself succeeded.
                return false;
            }

            WriteLog("[Commit] begin\n");

            try
            {
                WinBioIdentity identity;
                if (WinBio.EnrollCommit(session, out identity))
                {
                    WriteLog("[Commit] new template commit success\n");
                }
                else
                {
                    WriteLog("[Commit] the template already exist in\n");
                }
                return true;
            }
            catch
            {
                WriteLog("[Commit] failed. \n");
                return false;
            }
        }

        /// <summary>
        /// Runs for each capture in the asynchronous enrollment. On MoreData or BadCapture it
        /// reports the status and immediately starts the next capture with the same callback and
        /// context, so the chain continues until Ok or another error ends it.
        /// </summary>
        void EnrollCaptureCallback(IntPtr enrollCallbackContext, WinBioErrorCode operationStatus, WinBioRejectDetail rejectDetail)
        {
            const int WINBIO_I_MORE_DATA = 0x90001;
            const int WINBIO_E_BAD_CAPTURE = unchecked((int)0x80098008);

            if ((int)operationStatus == WINBIO_I_MORE_DATA)
            {
                enrollCompleteCallback?.Invoke(operationStatus, rejectDetail, CaptureSampleStatus.MoreData);
                // If re-arming fails, the chain ends and WinBio.Wait in EnrollmentCallback can
                // return; the callback is told through MoreDataRecalError.
                var hr = WinBio.EnrollCaptureWithCallback(session, this.EnrollCaptureCallback, enrollCallbackContext);
                WriteLog("[MORE_DATA] ECC\n");
                if (hr != WinBioErrorCode.Ok)
                {
                    enrollCompleteCallback?.Invoke(operationStatus, rejectDetail, CaptureSampleStatus.MoreDataRecalError);
                    WriteLog("[MORE_DATA] ECCallback failed\n");
                }
                // Only MoreData and Ok results increase the count; bad captures do not.
                enrollTemplateCount++;
            }
            else if (operationStatus == WinBioErrorCode.Ok)
            {
                // Final capture: the chain is not re-armed here, which lets WinBio.Wait return.
                enrollCompleteCallback?.Invoke(operationStatus, rejectDetail, CaptureSampleStatus.MoreData);
                enrollTemplateCount++;
                WriteLog("Enroll OK!\n");
            }
            else if ((int)operationStatus == WINBIO_E_BAD_CAPTURE)
            {
                enrollCompleteCallback?.Invoke(operationStatus, rejectDetail, CaptureSampleStatus.BadCapture);
                // A bad capture restarts the capture without counting it, so the user simply
                // touches the sensor again.
                var hr = WinBio.EnrollCaptureWithCallback(session, this.EnrollCaptureCallback, enrollCallbackContext);
                WriteLog("[BAD_CAPTURE] ECCallback\n");
                if (hr != WinBioErrorCode.Ok)
                {
                    enrollCompleteCallback?.Invoke(operationStatus, rejectDetail, CaptureSampleStatus.BadCaptureRecallError);
                    WriteLog("[BAD_CAPTURE] ECCallback failed\n");
                }
            }
            else
            {
                // Any other status ends the chain without re-arming and is reported as
                // CantProcessError.
                enrollCompleteCallback?.Invoke(operationStatus, rejectDetail, CaptureSampleStatus.CantProcessError);
                WriteLog($"OperationStatus: {operationStatus}");
                WriteLog("[OS] ECCallback failed\n");
            }
            WriteLog($"EnrollTemplateCount: {enrollTemplateCount}");
        }

        /// <summary>
        /// Cancels whatever operation is pending on the session; CancelEnrollment and ControlUnit
        /// both rely on this to unblock a waiting capture or command.
        /// </summary>
        public bool Cancel()
        {
            if (!session.IsValid)
            {
                WriteLog("Session is NULL\n");
                return false;
            }

            if (WinBio.Cancel(session) == WinBioErrorCode.Ok)
            {
                WriteLog("[CancelWinBioCallback] OK.\n");
                return true;
            }
            else
            {
                WriteLog("[CancelWinBioCallback] failed. \n");
                return false;
            }
        }
        

        public bool CancelEnrollment()
        {
            // The flag must be set before Cancel, because cancelling unblocks the capture and the
            // enrollment method then reads the flag at once.
            DiscardEnrollment = true;

            // The return value of Cancel is ignored, so this method always reports true.
            Cancel();

            WriteLog("[Cancel Enrollment] OK\n");

            return true;
        }

        public bool DeleteTemplate(WinBioIdentity identity, WinBioBiometricSubType subFactor)
        {
            if (!session.IsValid)
            {
                return false;
            }

            // The deletion targets the current unit only, using the given identity and sub-factor.
            if (WinBio.DeleteTemplate(session, _unitId, identity, subFactor) != WinBioErrorCode.Ok)
            {
                WriteLog("[DeleteTemplate] failed.\n");
                return false;
            }
            WriteLog("[DeleteTemplate] OK\n");
            return true;
        }

        #endregion enrollment

        /// <summary>
        /// Factory-test hook whose int argument selects an action: 0 from CaptureSampleBegine, 1
        /// from DisableExportData and 2 from FetchSampleData; the returned bytes are a MsgPack
        /// sample packet for action 2.
        /// </summary>
        public Func<int, byte[]> FetchSampleDataFunc { get; set; }

        public WinBioErrorCode CaptureSampleBegine()
        {
            // In factory-test mode a null reply to action 0 stops the capture from starting and
            // returns None instead of an enrollment error code.
            if(IsFRRAFRTest && FetchSampleDataFunc.Invoke(0) == null)
            {
                return WinBioErrorCode.None;
            }

            // Sample capture uses an enrollment on a fixed sub-factor; CaptureSampleEnd discards
            // it so no template is ever committed.
            return WinBio.EnrollBegin(session, WinBioBiometricSubType.LhIndexFinger, _unitId);
        }

        public WinBioErrorCode CaptureSampleEnd()
        {
            return WinBio.EnrollDiscard(session);
        }

        public void DisableExportData()
        {
            if (IsFRRAFRTest)
            {
                // The reply is ignored; only the side effect of action 1 matters here.
                FetchSampleDataFunc(1);
            }
        }

        /// <summary>
        /// Outside factory-test mode this returns an Ok result with no image data. In test mode it
        /// unpacks, in order: uint status, uint reject detail, ushort width, height, quality and
        /// coverage, uint sample size, then the image byte array, then optional arrays.
        /// </summary>
        public CaptureSampleResult FetchSampleData()
        {
            var result = new CaptureSampleResult
            {
                OperationStatus = WinBioErrorCode.Ok
            };

            if (IsFRRAFRTest)
            {
                // The receive limit is raised to 81920 only for this fetch and then set back to
                // its previous value, also if the func throws.
                var previousReciveSize = MaxReciveSize;
                MaxReciveSize = 81920;
                byte[] buffer;
                try
                {
                    buffer = FetchSampleDataFunc(2);
                }
                finally
                {
                    MaxReciveSize = previousReciveSize;
                }

                // An empty or missing reply is reported as WINBIO_E_NO_CAPTURE_DATA with no other
                // fields set.
                if (buffer == null || buffer.Length == 0)
                {
                    result.OperationStatus = (WinBioErrorCode)WINBIO_E_NO_CAPTURE_DATA;
                    return result;
                }

                var unpacker = MsgUnpacker.FromBytes(buffer);
                var status = (WinBioErrorCode)unpacker.Denqueue<uint>();
                result.OperationStatus = status;

                // When the device reports no sample, the packet carries nothing after the status,
                // so reading further would fail.
                if ((int)status == MINFP_ERROR_NO_SAMPLE)
                {
                    return result;
                }

                result.RejectDetial = (WinBioRejectDetail)unpacker.Denqueue<uint>();
                result.Width = unpacker.Denqueue<ushort>();
                result.Height = unpacker.Denqueue<ushort>();
                result.Quality = unpacker.Denqueue<ushort>();
                result.Coverage = unpacker.Denqueue<ushort>();
                result.SampleSize = (int)unpacker.Denqueue<uint>();

                result.ImageData = unpacker.DequeueArray<byte>();

                // The raw array is read only when OutputRawData is true; the sender must leave it
                // out otherwise, or it would be read as the next trailing array.
                if (OutputRawData && !unpacker.IsEmpty())
                {
                    result.RawData = unpacker.DequeueArray<byte>();
                }
                else
                {
                    result.RawData = null;
                }

                if (!unpacker.IsEmpty())
                {
                    // The interpretation of the remaining arrays depends on IsNeedPreProcessor
                    // alone; both layouts share this position in the stream.
                    if (IsNeedPreProcessor)
                    {
                        result.BaseData = unpacker.DequeueArray<byte>();
                        result.SampleHeader = unpacker.DequeueArray<byte>();
                    }
                    else
                    {
                        result.BrokenPointerData = unpacker.DequeueArray<byte>();
                        if (!unpacker.IsEmpty())
                        {
                            result.AntiFake = unpacker.DequeueArray<byte>();
                        }
                    }

                }
                else
                {
                    // With nothing left after the image and raw arrays, all optional outputs are
                    // cleared explicitly.
                    result.BrokenPointerData = null;
                    result.AntiFake = null;
                    result.BaseData = null;
                    result.SampleHeader = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Performs one EnrollCapture on the session and returns the shared captureSampleResult.
        /// Ok, MoreData and BadCapture are treated as usable captures; any other error returns at
        /// once with that error as the status.
        /// </summary>
        public CaptureSampleResult CaptureSample()
        {
            // This fresh object is returned only when the session is invalid; every other path
            // returns the shared instance.
            var result = new CaptureSampleResult
            {
                OperationStatus = WinBioErrorCode.InvalidHandle,
                CaptureStatus = CaptureSampleStatus.Error
            };

            if (!session.IsValid)
            {
                return result;
            }

            if (captureSampleResult == null)
            {
                captureSampleResult = new CaptureSampleResult
                {
                    OperationStatus = WinBioErrorCode.None
                };
            }
            else
            {
                // Reset clears the previous capture's data, because the same object is reused on
                // every call.
                captureSampleResult.Reset();
            }

            WinBioRejectDetail rejectDetail;
            var errorCode = WinBio.EnrollCapture(session, out rejectDetail);

            captureSampleResult.RejectDetial = rejectDetail;
            captureSampleResult.OperationStatus = errorCode;

            switch (errorCode)
            {
                case WinBioErrorCode.Ok:
                case WinBioErrorCode.MoreData:
                    break;
                default:
                    if ((int)errorCode != WINBIO_E_BAD_CAPTURE)
                    {
                        return captureSampleResult;
                    }
                    break;
            }

            // Normalises status for the caller: MoreData becomes Ok, and BadCapture is kept so the
            // caller can tell a rejected sample; for example MoreData from EnrollCapture is
            // returned as Ok.
            if ((int)errorCode != WINBIO_E_BAD_CAPTURE)
            {
                captureSampleResult.OperationStatus = WinBioErrorCode.Ok;
            }

            return captureSampleResult;
        }

        /// <summary>
        /// send target的模组接到指令之后，会marshal一个buffer用于传递事件内容
        ///  to device.
        /// </summary>
        /// <param name="controlCode"></param>
        /// <param name="sendBuffer"></param>
        /// <param name="receiveBuffer"></param>
        /// <param name="component"></param>
        /// <returns></returns>
        public WinBioErrorCode ControlUnit(uint controlCode, byte[] sendBuffer, out byte[] receiveBuffer, WinBioComponent component = WinBioComponent.Engine)
        {
            // Sends a control code to one unit component and returns the device's reply. The unit
            // is locked for the whole exchange and the native call runs on a task limited by
            // Timeout; whatever happens, the finally block cancels pending operations and unlocks.
            // On success receiveBuffer is the full MaxReciveSize-long array, zero past whatever
            // the driver wrote, because the real received size is not passed back.
            receiveBuffer = null;
            var hr = WinBioErrorCode.None;

            // A null or empty send buffer is rejected before the unit is locked, so nothing needs
            // unlocking on this path.
            if (sendBuffer == null || sendBuffer.Length == 0)
            {
                WriteLog("[PDTD] Parameters err\n");
                return WinBioErrorCode.ParameterError;
            }

            // Locking makes the control call exclusive to this session; a lock failure returns its
            // error without entering the try block.
            hr = WinBio.LockUnit(session, _unitId);
            if (hr != WinBioErrorCode.Ok)
            {
                WriteLog("[PDTD] BU failed.\n");
                return hr;
            }

            try
            {
                var asyncTask = Task.Factory.StartNew<byte[]>(() =>
                {
                    // The buffer size is read when the task runs, so a temporary change of
                    // MaxReciveSize, as in FetchSampleData, affects this allocation.
                    var result = new byte[MaxReciveSize];
                    // hr here is the captured local of the outer method, so the task's result code
                    // becomes visible to the checks after Wait.
                    hr = WinBio.ControlUnit(session, _unitId, component, controlCode, sendBuffer, sendBuffer.Length, result, result.Length, out int realReceiveSize, out WinBioErrorCode operationStatus);
                    return result;
                });

                asyncTask.Wait(Timeout);
                
                // On timeout the caller gets CaptureError and no buffer; the finally block's
                // Cancel is what unblocks the still-running native call.
                if (!asyncTask.IsCompleted)
                {
                    WriteLog("[PDTD] ControlUnit Timeout.\n");
                    receiveBuffer = null;
                    hr = WinBioErrorCode.CaptureError;
                    return hr;
                }

                receiveBuffer = asyncTask.Result;

                // The buffer is thrown away when the native call failed, so callers only see data
                // from a successful exchange.
                if (hr != WinBioErrorCode.Ok)
                {
                    receiveBuffer = null;
                    WriteLog(" [PDTD] CU failed.\n");
                    return hr;
                }

                WriteLog("[PDTD] CU Send Ok.\n");
                return WinBioErrorCode.Ok;
            }
            finally
            {
                // These assignments happen after the return value is fixed, so their codes are
                // only logged and never reach the caller.
                hr = WinBio.Cancel(session);
                hr = WinBio.UnlockUnit(session, _unitId);
                if (hr != WinBioErrorCode.Ok)
                {
                    WriteLog("[PDTD] Unlock failed.\n");
                }
                else
                {
                    WriteLog("[PDTD] BU unlocked.\n");
                }
            }
        }

        /// <summary>
        /// Discards any pending enrollment on the session and ignores the result.
        /// </summary>
        public void EnrollDiscard()
        {
            WinBio.EnrollDiscard(session);
        }

        /// <summary>
        /// 发送指令, 驱动不返回任何数据
        /// send target的模组接到指令之后，会马上响应
        ///  to device
        /// </summary>
        /// <param name="controlCode"></param>
        /// <param name="sendBuffer"></param>
        /// <returns></returns>
        public WinBioErrorCode ControlUnitNoReply(uint controlCode, byte[] sendBuffer)
        {
            byte[] receiveBuffer;
            // Goes through the same lock, timeout and unlock sequence as ControlUnit; only the
            // reply buffer is dropped.
            return ControlUnit(controlCode, sendBuffer, out receiveBuffer, WinBioComponent.Engine);
        }
        #region verfication

        /// <summary>
        /// verfication
        /// </summary>
        /// <param name="identity"></param>
        /// <param name="subFactor"></param>
        /// <param name="rejectDetail"></param>
        /// <returns></returns>
        public bool Verify(WinBioIdentity identity, WinBioBiometricSubType subFactor, out WinBioRejectDetail rejectDetail)
        {
            // Returns true only when WinBio.Verify returns normally and reports the current unit;
            // failures arrive as WinBioException and only decide which message is logged, so every
            // failure returns false.
            rejectDetail = WinBioRejectDetail.None;
            try
            {
                WriteLog("[Verify] Enter ");

                // output unitid, unitid must be equa _unitId, oterhwise false.
                int unitId;
                // The unit id that verified the finger is checked because a system-pool session
                // can match on any unit, not only the one chosen at initialization.
                WinBio.Verify(session, identity, subFactor, out unitId, out rejectDetail);

                if (unitId != _unitId)
                {
                    WriteLog("[Verify] finger Id Wrong\n");
                    return false;
                }

                WriteLog("[Verify] POS!\n");
                return true;
            }
            catch (WinBioException ex)
            {
                if ((int)ex.ErrorCode == WINBIO_E_NO_MATCH)
                {
                    WriteLog("[Verify] NO MATCH.\n");
                }
                else if ((int)ex.ErrorCode == WINBIO_E_BAD_CAPTURE)
                {
                    WriteLog("[Verify] NEG\n");
                }
                else
                {
                    WriteLog("[Verify] WinBioVerify failed.\n");
                }
            }
            catch (Exception)
            {
                WriteLog("[Verify] WinBioVerify failed.\n");
            }

            return false;
        }

        /// <summary>
        /// Starts an asynchronous verification, blocks in WinBio.Wait until verifyCallback has
        /// stored its tuple, then reports success from the callback's operation status and returns
        /// its reject detail through rejectDetail.
        /// </summary>
        public bool VerifyCallback(WinBioIdentity identity, WinBioBiometricSubType subFactor, out WinBioRejectDetail rejectDetail)
        {
            rejectDetail = WinBioRejectDetail.None;
            // Cleared so that a result from an earlier verification cannot be read back after this
            // one.
            verifyTuple = null;
            try
            {
                WriteLog("[VCB] Enter\n");
                WinBio.VerifyWithCallback(session, identity, subFactor, verifyCallback, IntPtr.Zero);
                WriteLog("[VCB] Swipe sensor\n");
                if (WinBio.Wait(session) != WinBioErrorCode.Ok)
                {
                    WriteLog("[VCB] WinBioWait failed.\n");
                }
                WriteLog("[VCB] Exit\n");
                rejectDetail = verifyTuple.Item4;
                return verifyTuple.Item1 == WinBioErrorCode.Ok;
            }
            catch (Exception)
            {
                WriteLog("[VCB] VerifyWithCallback failed.\n");
                return false;
            }
        }

        /// <summary>
        /// Runs during WinBio.Wait and records the operation status, unit id, match flag and reject
        /// detail for VerifyCallback to read.
        /// </summary>
        void verifyCallback(IntPtr verifyCallbackContext, WinBioErrorCode operationStatus, int unitId, bool match, WinBioRejectDetail rejectDetail)
        {
            verifyTuple = Tuple.Create(operationStatus, unitId, match, rejectDetail);
        }
        #endregion verfication

        /// <summary>
        /// Identity
        /// </summary>
        /// <param name="rejectDetail"></param>
        /// <returns></returns>
        public WinBioIdentity Identity(out WinBioRejectDetail rejectDetail)
        {
            // Synchronous identification: it returns the matched identity only when Identify
            // succeeds on the current unit, and null for every other result, the reason being
            // logged.
            rejectDetail = WinBioRejectDetail.None;
            WriteLog("[Identify] Enter ");
            int unitId;
            WinBioBiometricSubType chosenSubFactor;
            WinBioIdentity identity;
            var hr = WinBio.Identify(session, out unitId, out identity, out chosenSubFactor, out rejectDetail);

            if (hr == WinBioErrorCode.Ok)
            {
                // A success reported by a different unit is treated as a failure, the same rule as
                // in Verify.
                if (unitId != _unitId)
                {
                    WriteLog("[Identify] finger Id Wrong\n");
                    return null;
                }

                WriteLog("[Identify] POS!\n");
                return identity;
            }

            if ((int)hr == WINBIO_E_UNKNOWN_ID)
            {
                WriteLog("[Identify] Unknown identity.\n");
            }
            else if ((int)hr == WINBIO_E_BAD_CAPTURE)
            {
                WriteLog("[Identify] NEG\n");
            }
            else
            {
                WriteLog($"[Identify] RejectDetail: {rejectDetail}.\n");
            }
            WriteLog("[Identify] WinBioIdentify failed.\n");

            return null;
        }

        /// <summary>
        /// Starts an asynchronous identification and blocks in WinBio.Wait until identityCallback
        /// has stored its tuple; it returns that identity when the operation status is Ok, and null
        /// otherwise or when starting fails.
        /// </summary>
        public WinBioIdentity IdentityCallback(out WinBioRejectDetail rejectDetail)
        {
            rejectDetail = WinBioRejectDetail.None;
            // Cleared before starting so that only this run's callback result is read.
            identityTuple = null;
            var hr = WinBio.IdentifyWithCallback(session, this.identityCallback, IntPtr.Zero);
            WriteLog("[ICB] Swipe sensor\n");
            if (hr == WinBioErrorCode.Ok)
            {
                if (WinBio.Wait(session) != WinBioErrorCode.Ok)
                {
                    WriteLog("[ICB] WinBioWait failed.\n");
                }
            }
            else
            {
                WriteLog("[ICB] IdentifyWithCallback failed.\n");
                return null;
            }

            WriteLog("[ICB] Exit\n");

            rejectDetail = identityTuple.Item4;
            if (identityTuple.Item1 != WinBioErrorCode.Ok)
            {
                return null;
            }

            return identityTuple.Item3;
        }

        /// <summary>
        /// Runs during WinBio.Wait and stores the status, unit id, identity and reject detail in
        /// identityTuple for IdentityCallback. A non-zero identity pointer is read as a fixed
        /// 76-byte block and parsed with WinBioIdentity.FromBytes; otherwise the identity in the
        /// tuple is null.
        /// </summary>
        void identityCallback(IntPtr identifyCallbackContext, WinBioErrorCode operationStatus, int unitId, IntPtr identify, WinBioBiometricSubType subFactor, WinBioRejectDetail rejectDetail)
        {
            if (identify != IntPtr.Zero)
            {
                var identity = WinBioIdentity.FromBytes(MarshalConversion.ReadBytes(identify, 0, 76));
                identityTuple = Tuple.Create(operationStatus, unitId, identity, rejectDetail);
            }
            else
            {
                identityTuple = Tuple.Create(operationStatus, unitId, (WinBioIdentity)null, rejectDetail);
            }
            
            // The status checks below only choose a log message; the tuple is already stored for
            // every outcome.
            if (operationStatus != WinBioErrorCode.Ok)
            {
                if ((int)operationStatus == WINBIO_E_UNKNOWN_ID)
                {
                    WriteLog("[IdentifyCB] Unknown identity.\n");
                    return;
                }

                if ((int)operationStatus == WINBIO_E_BAD_CAPTURE)
                {
                    WriteLog("[IdentifyCB] NEG\n");
                    return;
                }
                WriteLog("[IdentifyCB] IdentifyCallback failed.\n");
                return;
            }

            WriteLog("[IdentifyCB] The following finger was used:\n");
            WriteLog($"<< {subFactor}");
        }

        /// <summary>
        /// Lists the sub-factors enrolled for the identity on the current unit.
        /// </summary>
        public WinBioBiometricSubType[] GetSubFactorByIdentity(WinBioIdentity identity)
        {
            return WinBio.EnumEnrollments(session, _unitId, identity);
        }

        /// <summary>
        /// Closes the session, deletes the private database file for DatabaseId, and then
        /// re-initializes. If the first delete fails, the biometric service is stopped so the file
        /// can be released, the delete is retried, and the service is always restarted. Returns
        /// false when the file could not be deleted.
        /// </summary>
        public bool ClearPrivatePool()
        {
            Close();

            // The path comes from the configuration format string with the current database id
            // inserted.
            string path = String.Format(WinBioConfiguration.PrivateWinBioDatabasePath, Instance.DatabaseId);
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                // A failure in this second attempt is reported by the result; the restart in the
                // finally block runs either way.
                try
                {
                    PrivatePoolConfiguration.StopService("WbioSrvc");
                    File.Delete(path);
                    return true;
                }
                catch
                {
                    return false;
                }
                finally
                {
                    PrivatePoolConfiguration.StartService("WbioSrvc");
                }
            }
            finally
            {
                // Runs whether or not the file was deleted, so the singleton ends with a new
                // system-pool session; since no id is passed, the current database id is kept.
                Instance.VerifyEnvironment();
            }
        }
        #region private

        /// <summary>
        /// Appends the message as a line to the SetDebugLogFile file (nothing when none is set);
        /// lines are buffered until FlushLog.
        /// </summary>
        public void WriteLog(string message)
        {
            lock (lockobj)
            {
                if (logfile == null)
                {
                    return;
                }
                if (logWriter == null || logWriterFile != logfile)
                {
                    logWriter?.Dispose();
                    logWriter = new StreamWriter(new FileStream(logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                    logWriterFile = logfile;
                }
                logWriter.WriteLine(message);
            }
        }

        public void FlushLog()
        {
            lock (lockobj)
            {
                logWriter?.Flush();
            }
        }

        /// <summary>
        /// returns true if current user has a template in the database.
        /// 必须以System权限运行才返回true，否则返回false。千万别用Increase权限运行程序
        /// </summary>
        /// <returns></returns>
        private bool VerifyIdentity(WinBioIdentity identity)
        {
            // check current user is rgister in the database.
            var subfactors = WinBio.EnumEnrollments(session, _unitId, identity);
            // Returns true when at least one sub-factor is enrolled for the identity on the
            // current unit; a null or empty enumeration gives false.
            if (subfactors != null && subfactors.Length > 0)
            {
                return true;
            }

            return false;
        }


        #endregion private

        #region session

        /// <summary>
        /// Safe to call repeatedly: after the first close the handle is invalidated, so later calls
        /// only log.
        /// </summary>
        public Fingerprint Close()
        {
            if (session.IsValid)
            {
                WinBio.CloseSession(session);
                session.Invalidate();
            }

            WriteLog("[INFO] Session closed\n");
            return this;
        }

        //open session
        public void OpenSession(WinBioPoolType type = WinBioPoolType.System)
        {
            // Locks on the instance so concurrent calls cannot open two sessions; the previous
            // session is always closed first. Private pools use the Basic flag, only the current
            // unit and _databaseId; the system pool uses the RawData flag, all units and the
            // default database. Any other pool type throws WinBioException after the old session
            // has already been closed.
            lock (this)
            {
                Close();
                if (type == WinBioPoolType.Private)
                {
                    // A private session is bound to _unitId, so that id must already be set when
                    // this runs.
                    session = WinBio.OpenSession(WinBioBiometricType.Fingerprint, WinBioPoolType.Private, WinBioSessionFlag.Basic, new[] { _unitId }, _databaseId);
                    poolType = type;
                }
                else if (type == WinBioPoolType.System)
                {
                    session = WinBio.OpenSession(WinBioBiometricType.Fingerprint, WinBioPoolType.System, WinBioSessionFlag.RawData, null, WinBioDatabaseId.Default);
                    poolType = type;
                }
                else
                {
                    throw new WinBioException("type not support！");
                }

                // Set only after the session opened without throwing, so a failed open leaves the
                // previous pool type recorded.
                CurrentPoolType = type;
            }
        }

        #endregion session

        #region GetDeviceVersion
        /// <summary>
        /// 获取驱动的版本号。
        /// 像U盘的Vid和Pid一样，虚拟设备的Vid和Pid在运行时驱动返回的设备实例ID中无法获取，
        /// 必须去注册表中USBSTOR设备项的Driver值去获取.
        /// 请参考: https://docs.microsoft.com/en-us/windows-hardware/drivers/install/inffontsdir-section
        /// 真正获取的方式详见下面的链接： 
        /// https://docs.microsoft.com/en-us/windows-hardware/drivers/install/device-install-events
        /// https://docs.microsoft.com/en-us/windows-hardware/drivers/install/device-and-driver-installation-events-in-setupapi
        /// <remarks>Fingerprint</remarks>
        /// </summary>
        private void GetDeviceVersion(string deviceInstanceId)
        {
            // Scans present devices through SetupAPI for one whose instance id starts with
            // deviceInstanceId, then walks its compatible driver list for the first driver whose
            // provider name starts with a fixed prefix. If nothing matches, DriverVersion is left
            // as an empty Version, 0.0.
            bool find = false;
            IntPtr hDevInfo = IntPtr.Zero;
            NativeMethods.SP_DEVINFO_DATA devInfoData = new NativeMethods.SP_DEVINFO_DATA();

            // With the DIGCF_ALLCLASSES flag used below, SetupAPI ignores this class GUID and
            // returns devices of every class.
            Guid cls_guid = Guid.Parse("f18a0e88-c30c-11d0-8815-00a0c906bed8");

            // Get device information
            byte[] sz = new byte[1024];
            uint devIndex = 0;
            int outSize = 1024;
            int realSize; 
            Version version = new Version();

            hDevInfo = NativeMethods.SetupDiGetClassDevs(ref cls_guid, null, IntPtr.Zero, (uint)(NativeMethods.DIGCF.DIGCF_ALLCLASSES | NativeMethods.DIGCF.DIGCF_PRESENT));
            if (hDevInfo == IntPtr.Zero) {
                DriverVersion = version;
            }

            devIndex = 0;
            // cbSize must hold the structure size before SetupDiEnumDeviceInfo will fill it in.
            devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);
            // The loop ends when SetupDiEnumDeviceInfo runs past the last device index.
            while (NativeMethods.SetupDiEnumDeviceInfo(hDevInfo, devIndex, ref devInfoData))
            {
                ++devIndex;
                if (NativeMethods.SetupDiGetDeviceInstanceId(hDevInfo, ref devInfoData, sz, outSize, out realSize))
                {
                    // realSize comes from the native call, so only the written part of the
                    // 1024-byte buffer is decoded.
                    string instance = Encoding.ASCII.GetString(sz, 0, realSize);
                    // A prefix test is used, so the stored instance id needs to match only the
                    // start of each enumerated id.
                    if (instance.StartsWith(deviceInstanceId))
                    {
                        // 拿回来的ProviderName是"WUDF等" 匹配不到, 所以这里用Goodix匹配即可
                        if (NativeMethods.SetupDiBuildDriverInfoList(hDevInfo, ref devInfoData, (uint)NativeMethods.SPDIT.SPDIT_COMPATDRIVER))
                        {
                            NativeMethods.SP_DRVINFO_DATA drvInfoData;
                            for (uint index = 0;; ++index)
                            {
                                drvInfoData = new NativeMethods.SP_DRVINFO_DATA();
                                // Each driver info structure is recreated with its cbSize set, as
                                // the enumeration call needs.
                                drvInfoData.cbSize = (uint)Marshal.SizeOf(drvInfoData);
                                if(NativeMethods.SetupDiEnumDriverInfo(hDevInfo, ref devInfoData, 
                                    (uint)NativeMethods.SPDIT.SPDIT_COMPATDRIVER, index, ref drvInfoData)){
                                    if (drvInfoData.ProviderName.StartsWith("Torlanex")) {
                                        // 驱动版本号
                                        var w = (int)((drvInfoData.DriverVersion >> 48) & 0x000000000000ffff);
                                        // DriverVersion packs four 16-bit parts, highest part
                                        // first; for example 0x0001000200030004 unpacks as w=1,
                                        // x=2, y=3, z=4, giving version 1.2.3.4.
                                        var x = (int)((drvInfoData.DriverVersion >> 32) & 0x000000000000ffff);
                                        var y = (int)((drvInfoData.DriverVersion >> 16) & 0x000000000000ffff);
                                        var z = (int)((drvInfoData.DriverVersion & 0x000000000000ffff));
                                        version = new Version(w, x, y, z);
                                        find = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    // No more driver entries for this device: stop looking at
                                    // drivers and go on with the next device.
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // If the driver list of the matching device cannot be built, the
                            // device scan stops and the empty version is kept.
                            break;
                        }
                        if (find)
                            break;
                    }
                }
            }

            // The device info list is released only after the scan, once the driver data is no
            // longer needed.
            if (hDevInfo != IntPtr.Zero)
            {
                NativeMethods.SetupDiDestroyDeviceInfoList(hDevInfo);
            }

            DriverVersion = version;
        }
        #endregion GetDeviceVersion
    }
}
