/*
 * Runs the test steps. Reached as Singleton<Dispatcher>.Instance; public API:
 * - static TestType TestType (default MPTest): the program's mode, set by the start before anything
 *   else. Setting FRRFAR also sets Fingerprint.IsFRRAFRTest, so captures fetch their data.
 *   IsMPTestMode, IsFRRFARTestMode, IsUnitTestMode tell which one it is.
 * - InvokeBasic(): opens the session (Fingerprint.VerifyEnvironment) and runs the basic steps
 *   (firmware, internal and algorithm version, sensor info, dynamic params). The sensor-info step
 *   sets CanInvoke and Fingerprint's sensor type, the dynamic-params step fills TestConfig (quality,
 *   coverage, SGX, GPIO / calibration / preprocessor support, LoadCustomSetting). Then it sends
 *   BasicSensorInfoMessage with the replies of the steps that passed. No unit: a screen error,
 *   CanInvoke false, no message.
 * - bool CanInvoke: the unit answered its sensor info; setting it raises PropertyChanged("CanInvoke").
 * - Invoke(): the MP run, synchronous. It runs, in the order CheckOTP, SPI, Reset, PixelOpenShort,
 *   GPIO, FlatEnd, CalibrateParameter, Performance, the steps that TestConfig selects
 *   (GetIsNeedExecute) and shows (GetIsActivityVisibility). Before the steps and after each it sends
 *   InvokeProgressReportMessage { Total, Current }; CurrentCount is the number of steps done. It
 *   clears ErrorFlag at its start; each failing step ORs its flag in (Undefine = passed), a step that
 *   throws adds AppError. A failed run whose unit has gone adds FpNotFoundOrError, sets CanInvoke
 *   false and sends UnitLostMessage. Between steps and while a step waits it lets the window handle
 *   its messages, so Cancel() can be clicked.
 * - RunStatus Status: Stop when idle, Start while a run goes, Cancel once Cancel() was called in it.
 * - Cancel(): during a run, ends the pending unit call and runs no further step.
 * - bool InvokeUnitTest(buildNumber, productId, enviroment): the unit-test run. Opens the session,
 *   runs UnitTestActivity with those values, then QueryTestResultActivity; true when both pass. Only
 *   in UnitTest mode: otherwise UnitTestActivity refuses and it returns false.
 * The writing of the customer log's result line is the caller's (LogEntry.WriteCustomResult).
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore.Activitys;
using Torlanex.Warpper;
using WinBioNET;
using WinBioNET.Enums;

namespace Torlanex.TestCore
{
    public class Dispatcher : Singleton<Dispatcher>, INotifyPropertyChanged
    {
        private static TestType testType = TestType.MPTest;

        /// <summary>
        /// The MP steps in run order. They exist from the start, so they receive the SensorInfo
        /// and CheckOTP replies that some of them read.
        /// </summary>
        private readonly List<Activity> mpActivitys = new List<Activity>
        {
            new CheckOTPActivity(),
            new SPIActivity(),
            new ResetActivity(),
            new PixelOpenShortActivity(),
            new GPIOActivity(),
            new FlatEndActivity(),
            new CalibrateParameterActivity(),
            new PerformanceActivity()
        };

        private readonly EnterCaptureSampleActivity captureActivity = new EnterCaptureSampleActivity();
        private readonly FetchSampleDataActivity fetchActivity = new FetchSampleDataActivity();
        private bool canInvoke;
        private bool isCanceled;

        private Dispatcher()
        {
            Singleton<Fingerprint>.Instance.FetchSampleDataFunc = this.FetchSampleData;
            Singleton<Fingerprint>.Instance.TemplateCountFunc = () =>
            {
                var activity = new TemplateActivity { ActionType = TemplateActionType.QuerySize };
                return activity.Start() ? (int)((TemplateReceiveData)activity.ReceiveParameters).TotalTemplateSize : 0;
            };
            Singleton<Fingerprint>.Instance.TemplateIdentityFunc = () =>
            {
                var activity = new TemplateActivity { ActionType = TemplateActionType.QueryGuid };
                return activity.Start()
                    ? ((TemplateReceiveData)activity.ReceiveParameters).TemplateGuid.Select(guid => new TemplateIdentity { Identity = guid }).ToList()
                    : new List<TemplateIdentity>();
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static TestType TestType
        {
            get { return testType; }
            set
            {
                testType = value;
                Fingerprint.IsFRRAFRTest = value == TestType.FRRFAR;
            }
        }

        public bool IsMPTestMode => TestType == TestType.MPTest;

        public bool IsFRRFARTestMode => TestType == TestType.FRRFAR;

        public bool IsUnitTestMode => TestType == TestType.UnitTest;

        public RunStatus Status { get; private set; } = RunStatus.Stop;

        public ErrorFlag ErrorFlag { get; set; }

        public int CurrentCount { get; private set; }

        public bool CanInvoke
        {
            get { return this.canInvoke; }
            set
            {
                this.canInvoke = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanInvoke"));
            }
        }

        public void InvokeBasic()
        {
            try
            {
                Singleton<Fingerprint>.Instance.VerifyEnvironment();
            }
            catch (Exception ex)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage($"Fingerprint unit not ready: {ex.Message}", LogLevel.Error);
                this.CanInvoke = false;
                return;
            }

            var replies = new Dictionary<ControlType, ReceiveData>();
            foreach (Activity activity in new Activity[] { new FirmwareVersionActivity(), new InternalVersionActivity(), new AlgorithmVersionActivity(), new SensorInfoActivity(), new DynamicParamsActivity() })
            {
                if (activity.Start())
                {
                    replies[activity.ControlType] = activity.ReceiveParameters;
                }
            }
            Messenger.Default.Send(new BasicSensorInfoMessage { BasicSensorInfo = replies });
        }

        public void Invoke()
        {
            this.ErrorFlag = ErrorFlag.Undefine;
            this.CurrentCount = 0;
            this.isCanceled = false;
            this.Status = RunStatus.Start;
            try
            {
                var config = Singleton<TestConfig>.Instance;
                var steps = this.mpActivitys.Where(activity => activity.IsEnable && config.GetIsNeedExecute(activity.ControlType) && config.GetIsActivityVisibility(activity.ControlType)).ToList();
                Messenger.Default.Send(new InvokeProgressReportMessage { Total = steps.Count, Current = 0 });
                foreach (Activity activity in steps)
                {
                    Extension.DoEvents();
                    if (this.isCanceled)
                    {
                        break;
                    }
                    this.RunStep(activity);
                    this.CurrentCount++;
                    Messenger.Default.Send(new InvokeProgressReportMessage { Total = steps.Count, Current = this.CurrentCount });
                }

                if (this.ErrorFlag != ErrorFlag.Undefine && !this.IsUnitPresent())
                {
                    this.ErrorFlag |= ErrorFlag.FpNotFoundOrError;
                    this.CanInvoke = false;
                    Messenger.Default.Send(new UnitLostMessage());
                }
            }
            finally
            {
                this.Status = RunStatus.Stop;
            }
        }

        public void Cancel()
        {
            if (this.Status == RunStatus.Start)
            {
                this.isCanceled = true;
                this.Status = RunStatus.Cancel;
                Singleton<Fingerprint>.Instance.Cancel();
            }
        }

        public bool InvokeUnitTest(string buildNumber, string productId, DriverEnviroment enviroment)
        {
            this.Status = RunStatus.Start;
            try
            {
                Singleton<Fingerprint>.Instance.VerifyEnvironment();
                var unitTest = new UnitTestActivity { BuildNumber = buildNumber, ProductId = productId, Enviroment = enviroment };
                return unitTest.Start() && new QueryTestResultActivity().Start();
            }
            catch (Exception ex)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage($"Unit test failed: {ex.Message}", LogLevel.Error);
                return false;
            }
            finally
            {
                this.Status = RunStatus.Stop;
            }
        }

        private void RunStep(Activity activity)
        {
            try
            {
                activity.Start();
            }
            catch (Exception ex)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage($"   {activity.Name} failed: {ex.Message}", LogLevel.Error);
                this.ErrorFlag |= ErrorFlag.AppError;
            }
        }

        private bool IsUnitPresent()
        {
            try
            {
                return WinBio.EnumBiometricUnits(WinBioBiometricType.Fingerprint)?.Any(unit => unit.UnitId == Singleton<Fingerprint>.Instance.UnitId) == true;
            }
            catch (WinBioException)
            {
                return false;
            }
        }

        /// <summary>
        /// Fingerprint.FetchSampleDataFunc: 0 enters the capture mode (non-null once entered),
        /// 1 leaves it, 2 fetches the sample packet (null when the unit gives none).
        /// </summary>
        private byte[] FetchSampleData(int action)
        {
            switch (action)
            {
                case 0:
                case 1:
                    this.captureActivity.IsLeaveCapture = action == 1;
                    return this.captureActivity.Start() ? this.captureActivity.ReceiveParameters.ToBytes() : null;
                default:
                    return this.fetchActivity.Start() ? this.fetchActivity.Packet : null;
            }
        }
    }
}
