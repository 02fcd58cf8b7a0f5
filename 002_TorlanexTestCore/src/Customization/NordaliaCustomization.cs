/*
 * Holds the customer-specific test steps driven from outside through static entry points. The
 * performance test chains three firmware steps: start engine, capture (with a popup and a TCP
 * finish or cancel notice), and result. It then judges speed, quality and scenario from the result
 * data. All steps share one static send structure, so thresholds, step, timeout and port set by
 * one call stay in place for the next. Other entry points send a FAR/FRR cleanup command, set or
 * reset the template maximum, append a result line to the customer log, and keep Windows awake
 * with a periodic SetThreadExecutionState timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

using Torlanex.TestCore.Activitys;
using Torlanex.TestCore.Config;
using Torlanex.TestCore.Debuger;
using Torlanex.TestCore.View;
using Torlanex.Warpper;
using System.Windows;
using WinBioNET.Enums;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;

namespace Torlanex.TestCore.Customization
{
    public partial class NordaliaCustomization
    {
        /// <summary>
        /// 附加自定义客户测试结果
        /// </summary>
        /// <param name="result"></param>
        public static void AppendCustomResult(bool? result) { //Append Result Info in Log
            // Writes only for the NORDALIA customer and appends one CRLF-terminated line per call.
            // A null result is written as CANCELED.
            if (Singleton<TestConfig>.Instance.Customer == CustomerType.NORDALIA)
            {
                System.IO.File.AppendAllText(Singleton<TestConfig>.Instance.CustomLogFile, "Result: " + (result.HasValue ? (result.Value ? "PASS" : "FAIL") : "CANCELED") + "\r\n");
            }
        }

        #region Customization Method

        #region Nordalia PerformanceActivity

        /// <summary>
        /// This 2000 ms speed threshold is copied into the shared send data on every performance
        /// Start. It replaces the 1000 set by the static constructor.
        /// </summary>
        private static ushort NordaliaPerformanceEnrollThreTime = 2000;

        /// <summary>
        /// Sequential layout keeps the fields in declared order when marshalled after the SendData
        /// base fields. A single instance is shared by every performance step.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        private class MPTestPerformanceSendData : SendData
        {
            //MP Performance
            public PerformanceTestStep TestStep;
            public UInt16 EnrollThreTime;    //Performance Test
            public UInt16 ImageQualityThre;  //Quality Test
            public UInt16 ImageCoverageThre; //Scenario Test

            //Fingerprint Framework level timeout value
            //Fw upper layer should wait a little bit longer than FPTestFW lower layer so that it can inform the FPTestFW by normal API calling way like finish/cancel function.
            public UInt32 TimeoutThre;


            //Socket通信Port
            public UInt16 TcpPort;
        }

        /// <summary>
        /// Values double as indexes into combineActivitys and as the TestStep sent to the firmware:
        /// Start 0, Identify 1, Result 2, Capture 3, so the array has four slots.
        /// </summary>
        private enum PerformanceTestStep
        {
            Start = 0,
            Identify,
            Result,

            //客户需要的额外手指接触和释放动作
            Capture
        }

        #region NordaliaPerformanceActivity

        /// <summary>
        /// Builds a fresh activity each time, so its step activities are also new per run, while
        /// the static send data persists.
        /// </summary>
        public static bool NordaliaPerformanceStart()
        {
            return new NordaliaPerformanceActivity().Start();
        }

        public class NordaliaPerformanceActivity : Activity
        {
            /// <summary>
            /// Only the Start and Result slots are filled; the capture step is run through
            /// CaptureSampleEx instead of this array.
            /// </summary>
            Activity[] combineActivitys;

            public NordaliaPerformanceActivity()
            {
                InitCombineActivitys();
            }

            public override string Name
            {
                get
                {
                    // Yields "Performance".
                    return "PerformanceActivity".Replace("Activity", "");
                }
            }

            public override ControlType ControlType
            {
                get
                {
                    return ControlType.Performance;
                }
            }

            public override WinBioComponent Target
            {
                get
                {
                    return WinBioComponent.PsFw;
                }
            }

            protected override SendData SendParameters
            {
                get
                {
                    // Returns the same shared object the step activities send, so the outer
                    // activity and its steps carry identical thresholds.
                    return PerformanceStepFlowBaseActivity.sendData;
                }
            }

            private void InitCombineActivitys()
            {
                combineActivitys = new Activity[Enum.GetValues(typeof(PerformanceTestStep)).Length];
                combineActivitys[(int)PerformanceTestStep.Start] = new StartEngineActivity();
                combineActivitys[(int)PerformanceTestStep.Result] = new ResultActivity();
            }

            /// <summary>
            /// Stores the data in ReceiveParameters so Start can read the verdicts afterwards. It
            /// writes the speed, quality and scenario verdicts into the data and returns true only
            /// if all three pass. Data that is null or of another type returns false.
            /// </summary>
            protected override bool AssertCore(ReceiveData receiveParameters)
            {
                ReceiveParameters = receiveParameters;
                MPTestPerformanceReceiveData receiveData = receiveParameters as MPTestPerformanceReceiveData;
                if (receiveData == null)
                {
                    return false;
                }
                // Times arrive as seconds plus microseconds. For example, capture 1 s + 200000 µs
                // is 1200000 µs, enroll 2 s + 0 is 2000000 µs, and the difference, 800000 µs,
                // divided by 1000 gives EnrollTime 800 ms.
                uint nCaptureTime = receiveData.CaptureTime_Seconds * 1000 * 1000 + receiveData.CaptureTime_MicroSeconds;
                uint nEnrollTime = receiveData.EnrollTime_Seconds * 1000 * 1000 + receiveData.EnrollTime_MicroSeconds;
                //measured time from start identify to finger take away;
                //firstly, subtract capture time;
                //secondly, convert to mini seconds from micro seconds.
                receiveData.EnrollTime = (nEnrollTime - nCaptureTime) / 1000;

                // Speed passes only for 0 < EnrollTime < threshold, so 800 against 2000 passes but
                // exactly 2000 fails.
                if (receiveData.EnrollTime > 0 && receiveData.EnrollTime < PerformanceStepFlowBaseActivity.sendData.EnrollThreTime)
                {
                    receiveData.SpeedResult = TestResult.Pass;
                }
                else
                {
                    receiveData.SpeedResult = TestResult.Fail;
                }
                // Both limits are inclusive: quality and coverage equal to their thresholds pass.
                if (receiveData.Quality >= PerformanceStepFlowBaseActivity.sendData.ImageQualityThre
                    && receiveData.Coverage >= PerformanceStepFlowBaseActivity.sendData.ImageCoverageThre)
                {
                    receiveData.QualityResult = TestResult.Pass;
                }
                else
                {
                    receiveData.QualityResult = TestResult.Fail;
                }
                // The scenario verdict passes only when Identified is 0.
                if (receiveData.Identified == 0)
                {
                    receiveData.ScenarioResult = TestResult.Pass;
                }
                else
                {
                    receiveData.ScenarioResult = TestResult.Fail;
                }

                bool result = (receiveData.SpeedResult == TestResult.Pass && receiveData.QualityResult == TestResult.Pass && receiveData.ScenarioResult == TestResult.Pass);

                Singleton<LogEntry>.Instance.WriteDebugLog(String.Format("Test Result: {0}, Quality: {1}, Coverage: {2}, Speed: {3}",
                    result, receiveData.Quality, receiveData.Coverage, receiveData.EnrollTime));

                return result;
            }

            /// <summary>
            /// Firmware buffers for this test are decoded by the step activities as
            /// MPTestPerformanceReceiveData; this outer activity refuses to decode.
            /// </summary>
            protected override ReceiveData DecodingParameters(byte[] buffer)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// 性能测试需要增加CaptureSample指令
            /// </summary>
            /// <returns></returns>
            protected override bool StartCore()
            {
                // The finally reopens a System-pool session on every exit path, including early
                // returns and exceptions from any step.
                try
                {
                    #region Start Step
                    // The engine must start before the capture. A failed start ends the run with
                    // false before any popup is shown.
                    if (!combineActivitys[(int)PerformanceTestStep.Start].Start()) return false;
                    #endregion

                    Singleton<LogEntry>.Instance.WriteScreenMessage("  Please Touch Sensor...", LogLevel.Inforamtion);

                    #region DoEvents

                    String add = String.Format(", Try Count: {0}", CurrentRetryCount + 1);

                    // As in the popup helper, the popup exists only under a WPF Application, so
                    // every popup access below is null-guarded.
                    PopupMessageView popueView = null;
                    if (Application.Current != null)
                    {
                        popueView = new PopupMessageView();
                    }
                    if (popueView != null)
                    {
                        popueView.PopueMessage = String.Format("Please Touch Sensor{0}...", CurrentRetryCount > 0 ? add : "");
                    }
                    popueView?.Show();

                    Application.Current?.DoEvents();
                    if (popueView != null)
                    {
                        // For the Evritra customer with the Enter trigger enabled, the test waits
                        // for Enter before capturing. The loop re-sends a null PerformanceTestArgs
                        // message, pumps UI messages, sleeps 50 ms and re-activates the popup; it
                        // has no timeout.
                        if (Singleton<TestConfig>.Instance.Customer == CustomerType.Evritra &&
                            Singleton<TestConfig>.Instance.IsRalvetorSupportEnterTriggerTest)
                        {
                            popueView.PopueMessage = "Please Press Enter Key First!";
                            while (!popueView.IsEnterDown)
                            {
                                Messenger.Default.Send<PerformanceTestArgs>(null);
                                Application.Current?.DoEvents();
                                System.Threading.Thread.Sleep(50);
                                popueView.Activate();
                            }
                            popueView.PopueMessage = String.Format("Please Touch Sensor{0}...", CurrentRetryCount > 0 ? add : "");
                            // Clearing the flag makes the next run wait for a fresh Enter press.
                            popueView.IsEnterDown = false;

                            Application.Current?.DoEvents();
                        }
                    }

                    #endregion

                    /* CaptureSample action need to be wrapped by other action */
                    #region Capture Step
                    try
                    {
                        // The wait below uses nTimeOut + 1 seconds. The capture step sends the
                        // firmware nTimeOut*1000 + 2000 ms and gives the fingerprint wrapper 10000
                        // ms more than that.
                        int nTimeOut = TimeoutFunc(ControlType);
                        if (popueView != null) popueView.TimeoutValue = nTimeOut;

                        Messenger.Default.Send<PerformanceTestArgs>(null);
                        popueView?.StartTimer();
                        // The capture runs on a task so this thread can give up after a bounded
                        // wait while the capture is still in progress.
                        Task<CaptureSampleResult> TaskCaptureSamole = Task.Factory.StartNew<CaptureSampleResult>(() =>
                        {
                            return this.CaptureSampleEx();
                        });
                        // For example, a 10-second timeout waits at most 11000 ms.
                        Extension.IntervalWait(TaskCaptureSamole, (nTimeOut + 1) * 1000);
                        if (TaskCaptureSamole.IsCompleted)
                        {
                            IsTimeout = false;

                            // After a completed capture the TCP listener is told the capture
                            // finished; the send result is not checked.
                            this.FinishCaptureSampleEx();

                            CaptureSampleResult sample = TaskCaptureSamole.Result;
                            // BAD_CAPTURE counts as a usable capture here, so only other statuses
                            // or a null result stop the run.
                            if (sample == null || (sample.OperationStatus != WinBioErrorCode.Ok && sample.OperationStatus != WinBioErrorCode.WINBIO_E_BAD_CAPTURE))
                            {
                                if (sample != null)
                                {
                                    Singleton<LogEntry>.Instance.WriteScreenMessage($"CaptureSample failed, errcode: {sample.OperationStatus}", LogLevel.Inforamtion);
                                }
                                return false;
                            }
                        }
                        else
                        {
                            // On timeout the flag drives Start's timeout report, and the listener
                            // receives the cancel notice.
                            IsTimeout = true;
                            this.CancelCaptureSampleEx();
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Also catches the AggregateException from reading Result on a faulted
                        // capture task.
                        Singleton<LogEntry>.Instance.WriteDebugLog(String.Format("Wait CaptureSample Failed, {0}", ex.Message));
                        return false;
                    }
                    finally
                    {
                        popueView?.StopTimer();
                        popueView?.Close();
                    }
                    #endregion

                    #region Report Test Result
                    // The Result step fetches the measured data. Its decoded ReceiveParameters is
                    // then judged by AssertCore, which decides the run's outcome.
                    if (!combineActivitys[(int)PerformanceTestStep.Result].Start()) return false;
                    MPTestPerformanceReceiveData receiveData = combineActivitys[(int)PerformanceTestStep.Result].ReceiveParameters as MPTestPerformanceReceiveData;
                    return AssertCore(receiveData);
                    #endregion
                }
                finally
                {
                    Singleton<Fingerprint>.Instance.OpenSession(WinBioPoolType.System);
                }
            }

            //override for detailed information
            public override bool Start()
            {
                // CurrentCount + 1 gives a 1-based run number in the banner.
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(" [{0}] Speed + Quality + Scenario Test Start...", Singleton<Dispatcher>.Instance.CurrentCount + 1),
                    LogLevel.Inforamtion);
                // A full template store fails the run before any command is sent and sets only the
                // TemplateFull flag.
                if (DynamicParamsActivity.IsEnrollFull)
                {
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.TemplateFull;
                    Singleton<LogEntry>.Instance.WriteScreenMessage("System Templates Is Registe Full!", LogLevel.Error);
                    return false;
                }

                // Thresholds are refreshed from the configuration before each run, so
                // configuration changes apply to the next Start.
                PerformanceStepFlowBaseActivity.sendData.EnrollThreTime = NordaliaPerformanceEnrollThreTime;
                PerformanceStepFlowBaseActivity.sendData.ImageQualityThre = (ushort)Singleton<TestConfig>.Instance.MinImageQualityValue;
                PerformanceStepFlowBaseActivity.sendData.ImageCoverageThre = (ushort)Singleton<TestConfig>.Instance.MinImageCoverageValue;

                bool result = base.Start();

                // Each failed verdict ORs its own flag into the dispatcher's ErrorFlag, so flags
                // accumulate across runs rather than being replaced.
                MPTestPerformanceReceiveData receiveData = ReceiveParameters as MPTestPerformanceReceiveData;
                if (receiveData != null)
                {
                    //Analysis ErrorFlag
                    if (receiveData.SpeedResult != TestResult.Pass)
                        Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Speed;
                    if (receiveData.QualityResult != TestResult.Pass)
                        Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Quality;
                    if (receiveData.ScenarioResult != TestResult.Pass)
                        Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Scenario;
                }

                // With no decoded data, or after a timeout, all three sub-tests are flagged as
                // failed.
                if (receiveData == null || IsTimeout)
                {
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Speed;
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Scenario;
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Quality;
                }

                if (IsTimeout)
                {
                    Singleton<LogEntry>.Instance.WriteScreenMessage("   [ Timeout ]", LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteCustomMessage("Timeout: Speed test");
                    Singleton<LogEntry>.Instance.WriteCustomMessage("Timeout: Quality test");
                    Singleton<LogEntry>.Instance.WriteCustomMessage("Timeout: Scenario test");
                }
                else
                {
                    // Thresholds are printed only when the run failed; a pass prints empty
                    // parentheses, e.g. "Quality():85".
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Quality({0}):{1} Coverage({2}):{3} SpeedTime({4}):{5}",
                        result ? "" : PerformanceStepFlowBaseActivity.sendData.ImageQualityThre.ToString(), receiveData?.Quality,
                        result ? "" : PerformanceStepFlowBaseActivity.sendData.ImageCoverageThre.ToString(), receiveData?.Coverage,
                        result ? "" : PerformanceStepFlowBaseActivity.sendData.EnrollThreTime.ToString(), receiveData?.EnrollTime),
                        result ? LogLevel.Inforamtion : LogLevel.Error);

                    // Writing the check as !(x?.Result == Pass) also reports a failure when
                    // receiveData is null.
                    if (!(receiveData?.SpeedResult == TestResult.Pass))
                    {
                        Singleton<LogEntry>.Instance.WriteScreenMessage("   > Speed Test [ Fail ]", LogLevel.Error);
                    }
                    if (!(receiveData?.QualityResult == TestResult.Pass))
                    {
                        Singleton<LogEntry>.Instance.WriteScreenMessage("   > Quality Test [ Fail ]", LogLevel.Error);
                    }
                    if (!(receiveData?.ScenarioResult == TestResult.Pass))
                    {
                        Singleton<LogEntry>.Instance.WriteScreenMessage("   > Scenario Test [ Fail ]", LogLevel.Error);
                    }

                    //紧凑型移动指纹终端CFT-MOS-(GFX-CA)性能准确稳定性测试规范 - 传感器性能测试方法
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("   [ {0} ]", (result ? "Pass" : "Fail")), result ? LogLevel.Pass : LogLevel.Error);

                    //for Customer Log
                    Singleton<LogEntry>.Instance.WriteCustomMessage(String.Format("{0}: Speed test", receiveData?.SpeedResult == TestResult.Pass ? "PASS" : "FAIL"));
                    // Customer log lines use PASS or FAIL per sub-test; null data logs FAIL.
                    Singleton<LogEntry>.Instance.WriteCustomMessage(String.Format("{0}: Quality test", receiveData?.QualityResult == TestResult.Pass ? "PASS" : "FAIL"));
                    Singleton<LogEntry>.Instance.WriteCustomMessage(String.Format("{0}: Scenario test", receiveData?.ScenarioResult == TestResult.Pass ? "PASS" : "FAIL"));
                }

                return result;
            }

            #region Private Methods

            /// <summary>
            /// Runs the capture step synchronously on the capture task's thread and copies its
            /// received data into this activity. It returns the status wrapped in a result, or null
            /// for any status other than Ok or BAD_CAPTURE.
            /// </summary>
            private CaptureSampleResult CaptureSampleEx()
            {
                CaptureSampleActivity captureActivity = new CaptureSampleActivity();
                captureActivity.Start();
                ReceiveParameters = captureActivity.ReceiveParameters;

                CaptureSampleResult result = new CaptureSampleResult();
                result.OperationStatus = ReceiveParameters.OperationStatus;

                //CaptureSample Failed; a bad capture is judged by the caller
                if (result.OperationStatus != WinBioErrorCode.Ok && result.OperationStatus != WinBioErrorCode.WINBIO_E_BAD_CAPTURE)
                {
                    result = null;
                }
                return result;
            }

            /// <summary>
            /// Sends the "not finished" notice through Communication when the capture wait timed
            /// out.
            /// </summary>
            private bool CancelCaptureSampleEx()
            {
                return Communication.StopFuncWithSocket(false);
            }

            /// <summary>
            /// Sends the "finished" notice through Communication after the capture task completed.
            /// </summary>
            private bool FinishCaptureSampleEx()
            {
                return Communication.StopFuncWithSocket(true);
            }

            /// <summary>
            /// Common base for the three step activities. It supplies the shared send data,
            /// Performance control type and PsFw target. A step passes when its status is Ok, and
            /// firmware buffers are decoded as MPTestPerformanceReceiveData.
            /// </summary>
            private abstract class PerformanceStepFlowBaseActivity : Activity
            {
                /// <summary>
                /// One static instance for all steps; each step overwrites TestStep before sending,
                /// and other fields keep the last value written.
                /// </summary>
                internal protected static MPTestPerformanceSendData sendData;
                static PerformanceStepFlowBaseActivity()
                {
                    // The static constructor runs once, on first use of the type. Its
                    // EnrollThreTime of 1000 stays until NordaliaPerformanceActivity.Start writes
                    // 2000.
                    sendData = new MPTestPerformanceSendData()
                    {
                        EnrollThreTime = 1000,
                        ImageQualityThre = (UInt16)Singleton<TestConfig>.Instance.MinImageQualityValue,
                        ImageCoverageThre = (UInt16)Singleton<TestConfig>.Instance.MinImageCoverageValue,
                        ControlType = ControlType.Performance,
                    };
                }

                protected override SendData SendParameters
                {
                    get
                    {
                        return sendData;
                    }
                }

                public override string Name
                {
                    get
                    {
                        return "PerformanceStepFlowBaseActivity";
                    }
                }

                public override ControlType ControlType
                {
                    get
                    {
                        return ControlType.Performance;
                    }
                }

                public override WinBioComponent Target
                {
                    get
                    {
                        return WinBioComponent.PsFw;
                    }
                }

                protected override bool AssertCore(ReceiveData receiveParameters)
                {
                    return receiveParameters.OperationStatus == WinBioErrorCode.Ok;
                }

                protected override ReceiveData DecodingParameters(byte[] buffer)
                {
                    return ExchangeBase.FromBytes<MPTestPerformanceReceiveData>(buffer);
                }
            }

            private class CaptureSampleActivity : PerformanceStepFlowBaseActivity
            {
                protected override bool StartCore()
                {
                    // Thresholds are re-read from the configuration so the capture step sends
                    // current values even if the shared data was changed.
                    sendData.ImageQualityThre = (UInt16)Singleton<TestConfig>.Instance.MinImageQualityValue;
                    sendData.ImageCoverageThre = (UInt16)Singleton<TestConfig>.Instance.MinImageCoverageValue;
                    // The capture step also sends a timeout of TimeoutFunc seconds * 1000 + 2000
                    // ms, e.g. 10 s becomes 12000 ms, together with the TCP port.
                    sendData.TestStep = PerformanceTestStep.Capture;

                    //Final Timeout Value = Frw app layer timeout value (10 seconds more than framework level timeout value)
                    sendData.TimeoutThre = (UInt32)(TimeoutFunc(ControlType) * 1000 + 2000);

                    // Port 4000, the same one Communication connects to for the finish and cancel
                    // notices.
                    sendData.TcpPort = (ushort)Communication.GetTcpPort();

                    // The wrapper's timeout is raised to TimeoutThre + 10000 ms, e.g. 22000 ms,
                    // for this single call, then set back to the saved value.
                    TimeSpan oldTimeout = Singleton<Fingerprint>.Instance.Timeout;
                    Singleton<Fingerprint>.Instance.Timeout = TimeSpan.FromMilliseconds(sendData.TimeoutThre + 10000);   //Be careful of Timeout version problem.
                    bool result = base.StartCore();
                    Singleton<Fingerprint>.Instance.Timeout = oldTimeout;
                    return result;
                }

                public override string Name
                {
                    get
                    {
                        return "CaptureSampleActivity";
                    }
                }

                public override WinBioComponent Target
                {
                    get
                    {
                        return WinBioComponent.PsFw;
                    }
                }
            }

            private class StartEngineActivity : PerformanceStepFlowBaseActivity
            {
                protected override bool StartCore()
                {
                    // Marks the shared data as the Start step before sending.
                    sendData.TestStep = PerformanceTestStep.Start;
                    return base.StartCore();
                }

                public override string Name
                {
                    get
                    {
                        return "StartEngineActivity";
                    }
                }

                public override WinBioComponent Target
                {
                    get
                    {
                        return WinBioComponent.PsFw;
                    }
                }
            }

            private class ResultActivity : PerformanceStepFlowBaseActivity
            {
                protected override bool StartCore()
                {
                    // Marks the shared data as the Result step before sending.
                    sendData.TestStep = PerformanceTestStep.Result;
                    return base.StartCore();
                }

                public override string Name
                {
                    get
                    {
                        return "ResultActivity";
                    }
                }

                public override WinBioComponent Target
                {
                    get
                    {
                        // Only the Result step changes target: Trustzone on the Qsee platform,
                        // PsFw otherwise.
                        if (Singleton<TestConfig>.Instance.DynamicParams.Platform == TEEPlatform.Qsee)
                        {
                            return WinBioComponent.Trustzone;
                        }
                        else
                        {
                            return WinBioComponent.PsFw;
                        }
                    }
                }
            }
            #endregion
        }
        #endregion
        #endregion

        #region Nordalia FARFRR Clean Reference

        /// <summary>
        /// Returns the cleanup activity's own pass or fail.
        /// </summary>
        public static bool FrrFarCleanup()
        {
            FrrFarCleanActivity activity = new FrrFarCleanActivity();
            if (!activity.Start()) return false;
            return true;
        }

        /// <summary>
        /// Sequential layout keeps the field order for marshalling. The file name is a fixed
        /// 520-byte array, holding 260 UTF-16 characters.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential)]
        public class FrrFarCleanSendData : SendData
        {
            FarFrrActionType ActionType;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260 * 2)]
            byte[] fileName;

            //Unexist Finger
            public Guid Identity;
            /// <summary>
            /// Stored as a ushort of 1 or 0 and exposed through the UseNewTemplate bool; any value
            /// other than 1 reads as false.
            /// </summary>
            ushort useNewTemplate;

            ushort clean;
            public ushort Clean { get { return clean; } set { clean = value; } }

            public String FileName
            {
                get
                {
                    // Decodes as UTF-16 and trims trailing NULs. An unset buffer yields null.
                    if (fileName == null) return null;
                    return Encoding.Unicode.GetString(fileName).TrimEnd('\0');
                }
                set
                {
                    // The encoded name must be shorter than 520 bytes so a terminating zero fits.
                    // For example, "a.bin" is 10 bytes, copied in with byte 10 set to 0. A name of
                    // 260 characters throws ArgumentOutOfRangeException.
                    byte[] fileNameBuffer = Encoding.Unicode.GetBytes(value);
                    if (fileNameBuffer.Length >= 260 * 2) throw new System.ArgumentOutOfRangeException("value");
                    fileName = new byte[260 * 2];
                    Array.Copy(fileNameBuffer, fileName, fileNameBuffer.Length);
                    fileName[fileNameBuffer.Length] = 0;
                }
            }

            public bool UseNewTemplate { get { return useNewTemplate == 1; } set { useNewTemplate = (ushort)(value ? 1 : 0); } }
        }

        private class FrrFarCleanActivity : Activity
        {
            FrrFarCleanSendData sendData;

            public FrrFarCleanActivity()
            {
                // Sends ControlType FARFRR with Clean set to 2; ActionType, the file name,
                // Identity and the template flag keep their defaults.
                sendData = new FrrFarCleanSendData()
                {
                    ControlType = ControlType,
                    Clean = 2
                };
            }

            public override ControlType ControlType
            {
                get
                {
                    return ControlType.FARFRR;
                }
            }

            public override string Name
            {
                get
                {
                    // The name comes from the FrrFarBaseActivity type name with "Activity"
                    // removed.
                    return typeof(FrrFarBaseActivity).Name.Replace("Activity", "");
                }
            }

            protected override SendData SendParameters
            {
                get
                {
                    return sendData;
                }
            }

            protected override bool AssertCore(ReceiveData receiveParameters)
            {
                // Passes only when data was received and its status is Ok.
                return (receiveParameters != null) &&
                        ((FrrFarReceiveData)receiveParameters).OperationStatus == WinBioErrorCode.Ok;
            }

            protected override ReceiveData DecodingParameters(byte[] buffer)
            {
                return ExchangeBase.FromBytes<FrrFarReceiveData>(buffer);
            }

            public override WinBioComponent Target
            {
                get
                {
                    return WinBioComponent.PsFw;
                }
            }
        }
        #endregion

        #region Max Templates count setting Support

        /// <summary>
        /// 设置Frr与Far最大测试模板指纹数
        /// 当number相同时，应在DynamicParam里设置Identify强度为高，否则将导致Far值偏高
        /// </summary>
        /// <param name="number">指纹库数量(TemplateMaxNum)</param>
        /// <returns></returns>
        public static bool SetFrrFarMaxTempalteNumber(int number)
        {
            // The driver receives 1000 plus the count, e.g. 50 templates is sent as 1050.
            ParametersSettingActivity.Instance.TemplateMaxNum = 1000 + number;
            // Sets 3 on the shared singleton ParametersSettingActivity, so values set here remain
            // for later users of that instance.
            ParametersSettingActivity.Instance.RetryCount = 3;
            if (!ParametersSettingActivity.Instance.Start())
            {
                Singleton<LogEntry>.Instance.WriteCustomMessage("SetFrrFarMaxTempalteNumber failed!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 重置DriverEnroll FarFrrFlag
        /// </summary>
        /// <returns></returns>
        public static bool ResetDriverFrrFarFlags()
        {
            // Sending 0 as TemplateMaxNum is how the flags are reset, in contrast to the 1000 + n
            // form above.
            ParametersSettingActivity.Instance.TemplateMaxNum = 0;
            ParametersSettingActivity.Instance.RetryCount = 3;
            if (!ParametersSettingActivity.Instance.Start())
            {
                Singleton<LogEntry>.Instance.WriteCustomMessage("ResetDriverFrrFarFlags failed!");
                return false;
            }
            return true;
        }

        #endregion

        /// <summary>
        /// 设置系统不睡眠
        /// </summary>
        public static void DisableSystemSleep()
        {
            // Keeps the system awake until EnableSystemSleep is called.
            SystemSleep.StartTimer();
        }

        /// <summary>
        /// 设置允许休眠
        /// </summary>
        public static void EnableSystemSleep()
        {
            // Stops the keep-awake timer and clears the continuous requirement.
            SystemSleep.StopTimer();
        }
        #endregion

        #region SystemSleep

        private class SystemSleep
        {
            /// <summary>
            /// Win32 call that tells Windows the system or display is in use.
            /// </summary>
            [DllImport("kernel32.dll")]
            static extern uint SetThreadExecutionState(ExecutionFlag flags);

            /// <summary>
            /// The standard ES_SYSTEM_REQUIRED, ES_DISPLAY_REQUIRED and ES_CONTINUOUS values.
            /// </summary>
            [FlagsAttribute]
            private enum ExecutionFlag : uint
            {
                System = 0x00000001,
                Display = 0x00000002,
                Continus = 0x80000000
            }

            /// <summary>
            /// Holds the current keep-awake timer; StopTimer sets it back to null.
            /// </summary>
            static System.Windows.Threading.DispatcherTimer timer;

            private static void PreventSleep(bool includeDisplay = false)
            {
                try
                {
                    if (includeDisplay)
                    {
                        // With ES_CONTINUOUS the requirement stays in force until a later call
                        // clears it.
                        SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Display | ExecutionFlag.Continus);
                    }
                    else
                    {
                        SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Continus);
                    }
                }
                catch { }
                finally
                {
                    Application.Current.DoEvents();
                }
            }

            private static void ResotreSleep()
            {
                try
                {
                    // ES_CONTINUOUS alone clears any continuous system or display requirement set
                    // earlier.
                    SetThreadExecutionState(ExecutionFlag.Continus);
                }
                catch { }
                finally
                {
                    Application.Current.DoEvents();
                }
            }

            /// <summary>
            /// Without ES_CONTINUOUS each call only resets the idle timers once, so it must be
            /// repeated; the timer does this.
            /// </summary>
            private static void ResetSleepTimer(bool includeDisplay = false)
            {
                try
                {
                    if (includeDisplay)
                    {
                        SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Display);
                    }
                    else
                    {
                        SetThreadExecutionState(ExecutionFlag.System);
                    }
                }
                catch { }
                finally
                {
                    Application.Current.DoEvents();
                }
            }

            public static void StartTimer()
            {
                // Any earlier timer is stopped first, so repeated StartTimer calls leave only one
                // timer running.
                StopTimer();
                PreventSleep();
                // The timer fires every 30 s on the application's dispatcher. Each tick resets
                // both the system and display idle timers, while the continuous requirement covers
                // only the system.
                timer = new System.Windows.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(30000), System.Windows.Threading.DispatcherPriority.Normal, TimerCallback, Application.Current?.Dispatcher);  //30 seconds
                timer.IsEnabled = true;
                timer.Start();
            }

            private static void TimerCallback(object sender, EventArgs e)
            {
                ResetSleepTimer(true);
            }

            public static void StopTimer()
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                }
                ResotreSleep();
            }
        }

        #endregion
    }
}
