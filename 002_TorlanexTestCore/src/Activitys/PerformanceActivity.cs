/*
 * Runs a combined speed, quality and scenario check on the fingerprint sensor as one activity
 * built from three nested step activities. StartCore starts the sensor step, waits for a touch
 * through a timed sample capture, then runs the identify and result steps and copies the capture
 * time from the identify reply into the result reply. AssertCore grades that merged reply against
 * thresholds held in one static send buffer that every step shares. Each step stamps its own
 * TestStep into that buffer before handing off to the base class. Start wraps the run with screen
 * and custom logging and sets a Dispatcher error bit for each failing part.
 */
using Torlanex.Warpper;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Torlanex.TestCore;
using Torlanex.TestCore.View;
using System.Threading;

namespace Torlanex.TestCore.Activitys
{
    public sealed class PerformanceActivity : Activity
    {
        /// <summary>
        /// Step activities indexed by the integer value of PerformanceTestStep.
        /// InitCombineActivitys fills them once in the constructor, and every run reuses them.
        /// </summary>
        private Activity[] combineActivitys = null;
        public PerformanceActivity()
        {
            InitCombineActivitys();
        }

        /// <summary>
        /// Strips "Activity" from the type name, giving "Performance".
        /// </summary>
        public override string Name => nameof(PerformanceActivity).Replace("Activity", "");

        public override ControlType ControlType => ControlType.Performance;
        public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR;
        /// <summary>
        /// Returns the same static buffer the step activities fill, so it carries whichever
        /// TestStep the last step stamped into it.
        /// </summary>
        protected override SendData SendParameters => PerformanceStepFlowBaseActivity.sendData;
        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            // Stored before the type check, so a reply of another type is still kept. Start then
            // sees it as not MPTestPerformanceReceiveData and flags all three parts as failed.
            ReceiveParameters = receiveParameters;
            if (!(receiveParameters is MPTestPerformanceReceiveData md))
                return false;
            // Folds seconds and microseconds into one microsecond count. For example, 2 s and
            // 100000 µs give 2100000.
            UInt32 capture = md.CaptureTime_Seconds * 1000 * 1000 + md.CaptureTime_MicroSeconds;
            UInt32 enrollm = md.EnrollTime_Seconds * 1000 * 1000 + md.EnrollTime_MicroSeconds;
            // The difference is converted to milliseconds. For example, an enroll at 2600000 µs
            // minus a capture at 2100000 µs gives 500. The subtraction is unsigned, so an enroll
            // stamp earlier than the capture wraps to a very large value and fails the speed
            // check.
            md.EnrollTime = (enrollm - capture)/1000;
            // Both bounds are strict. A time of 0 fails, and so does a time equal to the
            // threshold, which is 1000 by default.
            if (md.EnrollTime > 0 && md.EnrollTime < PerformanceStepFlowBaseActivity.sendData.EnrollThreTime)
                md.SpeedResult = TestResult.Pass;
            else
                md.SpeedResult = TestResult.Fail;
            // Quality and coverage must each reach their threshold, with equality counting as a
            // pass. Both thresholds are read from TestConfig when the step buffer is first built.
            if (md.Quality >= PerformanceStepFlowBaseActivity.sendData.ImageQualityThre
                && md.Coverage >= PerformanceStepFlowBaseActivity.sendData.ImageCoverageThre)
                md.QualityResult = TestResult.Pass;
            else
                md.QualityResult = TestResult.Fail;
            // Only an Identified value of exactly zero passes the scenario part.
            if(md.Identified == 0)
                md.ScenarioResult = TestResult.Pass;
            else
                md.ScenarioResult = TestResult.Fail;
            // The overall result passes only when all three parts pass. Each part's result stays
            // on md so that Start can report them one by one.
            var ret = md.SpeedResult == TestResult.Pass
                && md.QualityResult == TestResult.Pass
                && md.ScenarioResult == TestResult.Pass;
            Torlanex.Warpper.Singleton<LogEntry>.Instance.WriteDebugLog($"Test Result: {ret}, Quality: {md.Quality}, Coverage: {md.Coverage}, Speed: {md.EnrollTime}");
            return ret;
        }

        /// <summary>
        /// StartCore below builds its reply from the step activities and never calls
        /// base.StartCore, so it does not reach this decoder.
        /// </summary>
        protected override ReceiveData DecodingParameters(byte[] buffer)
            => throw new NotSupportedException();
        protected override bool StartCore()
        {
            try
            {
                // If starting the sensor fails, the method returns before any popup is shown or
                // capture is attempted.
                if (!combineActivitys[(int)PerformanceTestStep.Start].Start())
                    return false;
                Singleton<LogEntry>.Instance.WriteScreenMessage("  Please Touch Sensor...", LogLevel.Inforamtion);
                // The retry count is shown one-based, and only from the second attempt onward.
                string cnt = $", Try Count: {CurrentRetryCount + 1}";
                PopupMessageView popupMessageView = null;
                // The popup is created only inside a WPF application. Without one, every popup
                // call below is skipped by the null checks, and the capture runs unattended.
                if (Application.Current != null)
                    popupMessageView = new PopupMessageView();
                if (popupMessageView != null)
                    popupMessageView.PopueMessage = $"Please Touch Sensor{(CurrentRetryCount > 0 ? cnt : "")}...";
                popupMessageView?.Show();
                Application.Current?.DoEvents();
                try
                {
                    // TimeoutFunc's value is handled as seconds here. It is multiplied by 1000 for
                    // the wait below, so 10 becomes a 10000 ms wait.
                    var timeout = TimeoutFunc(ControlType.Performance);
                    if (popupMessageView != null)
                        popupMessageView.TimeoutValue = timeout;
                    popupMessageView?.StartTimer();
                    // The capture runs on a worker task so this thread can bound the wait. The
                    // task returns null if CaptureSampleBegine fails, and CaptureSampleEnd runs
                    // only when the begin call succeeded.
                    var task = Task.Factory.StartNew<CaptureSampleResult>(() =>
                    {
                        if (Singleton<Fingerprint>.Instance.CaptureSampleBegine() != WinBioNET.Enums.WinBioErrorCode.Ok)
                            return null;
                        try
                        {
                            return Singleton<Fingerprint>.Instance.CaptureSample();
                        }
                        finally
                        {
                            Singleton<Fingerprint>.Instance.CaptureSampleEnd();
                        }
                    });
                    task.IntervalWait(timeout * 1000);
                    // A task that is still running after the wait counts as a timeout. IsTimeout
                    // is read later by Start to choose the timeout report over the detailed one.
                    if (task.IsCompleted)
                    {
                        IsTimeout = false;
                        var rs = task.Result;
                        // Besides Ok, WINBIO_E_FP_OP_WAIT_SENSOR is also accepted as a usable
                        // capture status. A null result or any other status fails the run without
                        // setting IsTimeout.
                        if (rs == null || (rs.OperationStatus != WinBioNET.Enums.WinBioErrorCode.Ok && rs.OperationStatus != WinBioNET.Enums.WinBioErrorCode.WINBIO_E_FP_OP_WAIT_SENSOR))
                            return false;
                    }
                    else
                    {
                        IsTimeout = true;
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Singleton<LogEntry>.Instance.WriteDebugLog($"Wait CaptureSample Failed, {ex.Message}");
                    return false;
                }
                finally
                {
                    // The popup is stopped and closed on every exit from the capture block,
                    // including the exception path.
                    popupMessageView?.StopTimer();
                    popupMessageView?.Close();
                }
                // The identify step's return value is ignored. Only its reply is used afterward,
                // as the source of the capture time.
                combineActivitys[(int)PerformanceTestStep.Identify].Start();
                if (!combineActivitys[(int)PerformanceTestStep.Result].Start())
                    return false;
                var start = combineActivitys[(int)PerformanceTestStep.Identify].ReceiveParameters as MPTestPerformanceReceiveData;
                var result = combineActivitys[(int)PerformanceTestStep.Result].ReceiveParameters as MPTestPerformanceReceiveData;
                // The result reply gets the identify reply's capture stamp, so AssertCore measures
                // from that capture to the enroll time the result step reported.
                result.CaptureTime_Seconds = start.CaptureTime_Seconds;
                result.CaptureTime_MicroSeconds = start.CaptureTime_MicroSeconds;
                return AssertCore(result);
            }
            finally
            {
                // A System-pool session is reopened on every exit from StartCore, whether it
                // returned early, passed, failed or threw.
                Singleton<Fingerprint>.Instance.OpenSession(WinBioNET.Enums.WinBioPoolType.System);
            }
        }
        public override bool Start()
        {
            Singleton<LogEntry>.Instance.WriteScreenMessage($" [{Singleton<Dispatcher>.Instance.CurrentCount + 1}] Speed + Quality + Scenario Test Start...", LogLevel.Inforamtion);
            // The test is refused before anything runs when the template store is full, and no
            // error bit is set in that case.
            if (DynamicParamsActivity.IsEnrollFull)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage("System Templates Is Registe Full!", LogLevel.Error);
                return false;
            }
            // ReceiveParameters is whatever AssertCore last stored. It stays unset on the paths
            // where StartCore returns before reaching AssertCore.
            var ret = base.Start();
            var md = ReceiveParameters as MPTestPerformanceReceiveData;
            if (md != null)
            {
                if (md.SpeedResult != TestResult.Pass)
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Speed;
                if (md.QualityResult != TestResult.Pass)
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Quality;
                if (md.ScenarioResult != TestResult.Pass)
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Scenario;
            }
            // A timeout or a missing typed reply marks speed, scenario and quality as failed
            // together.
            if (md == null || IsTimeout)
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
                // Each threshold is printed in parentheses only when the overall run failed. A
                // pass prints empty parentheses, as in "Quality():..".
                Singleton<LogEntry>.Instance.WriteScreenMessage($"  Quality({(ret ? "" : PerformanceStepFlowBaseActivity.sendData.ImageQualityThre.ToString())}):{md?.Quality}" +
                    $" Coverage({(ret ? "" : PerformanceStepFlowBaseActivity.sendData.ImageCoverageThre.ToString())}):{md?.Coverage}" +
                    $" SpeedTime({(ret ? "" : PerformanceStepFlowBaseActivity.sendData.EnrollThreTime.ToString())}):{md?.EnrollTime}",
                    ret ? LogLevel.Inforamtion : LogLevel.Error);
                if (!(md?.SpeedResult == TestResult.Pass))
                    Singleton<LogEntry>.Instance.WriteScreenMessage("   > Speed Test [ Fail ]", LogLevel.Error);
                if (!(md?.QualityResult == TestResult.Pass))
                    Singleton<LogEntry>.Instance.WriteScreenMessage("   > Quality Test [ Fail ]", LogLevel.Error);
                if (!(md?.ScenarioResult == TestResult.Pass))
                    Singleton<LogEntry>.Instance.WriteScreenMessage("   > Scenario Test [ Fail ]", LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteScreenMessage($"   [ {(ret ? "Pass" : "Fail")} ]", ret ? LogLevel.Success : LogLevel.Error);
                // These custom lines always write PASS or FAIL for each part, and a missing reply
                // counts as FAIL.
                Singleton<LogEntry>.Instance.WriteCustomMessage($"{ (md != null && md.SpeedResult == TestResult.Pass ? "PASS" : "FAIL") }: Speed test");
                Singleton<LogEntry>.Instance.WriteCustomMessage($"{ (md != null && md.QualityResult == TestResult.Pass ? "PASS" : "FAIL") }: Quality test");
                Singleton<LogEntry>.Instance.WriteCustomMessage($"{ (md != null && md.ScenarioResult == TestResult.Pass ? "PASS" : "FAIL") }: Scenario test");
            }
            return ret;
        }

        private void InitCombineActivitys()
        {
            // The array is sized by the number of PerformanceTestStep members, which is three.
            // Each member's value must be a valid index and needs an instance assigned below.
            combineActivitys = new Activity[Enum.GetValues(typeof(PerformanceTestStep)).Length];
            combineActivitys[(int)PerformanceTestStep.Start] = new StartSensorActivity();
            combineActivitys[(int)PerformanceTestStep.Identify] = new IdentifyActivity();
            combineActivitys[(int)PerformanceTestStep.Result] = new ResultActivity();
        }

        /// <summary>
        /// Shared base for the nested steps. It sends the common buffer, decodes every reply as
        /// MPTestPerformanceReceiveData, and passes a step only when its OperationStatus is Ok.
        /// </summary>
        abstract class PerformanceStepFlowBaseActivity : Activity
        {
            /// <summary>
            /// A static initializer fills this once, the first time the type is used. Thresholds
            /// changed in TestConfig after that point are not picked up.
            /// </summary>
            protected internal static MPTestPerformanceSendData sendData = new MPTestPerformanceSendData
            {
                EnrollThreTime = 1000,
                ImageQualityThre = (ushort)Singleton<TestConfig>.Instance.MinImageQualityValue,
                ImageCoverageThre = (ushort)Singleton<TestConfig>.Instance.MinImageCoverageValue,
                ControlType = ControlType.Performance
            };

            protected override SendData SendParameters => sendData;
            public override string Name => nameof(PerformanceStepFlowBaseActivity);
            public override ControlType ControlType => ControlType.Performance;
            public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR;
            protected override bool AssertCore(ReceiveData receiveParameters)
                => receiveParameters.OperationStatus == WinBioNET.Enums.WinBioErrorCode.Ok;

            protected override ReceiveData DecodingParameters(byte[] buffer)
                => ExchangeBase.FromBytes<MPTestPerformanceReceiveData>(buffer);
        }

        class StartSensorActivity : PerformanceStepFlowBaseActivity
        {
            public StartSensorActivity()
            {
                // The sensor-start step carries an FDT-down step and the engine-start step as
                // follow-up activities.
                AfterActivitys = new List<Activity> { new FDTDownActivity(), new StartEngineActivity() };
            }
            protected override bool StartCore()
            {
                // The sensor-start and engine-start steps both stamp Start. They differ only in
                // Target: this one addresses the sensor unit, and the engine step addresses the
                // sensor.
                sendData.TestStep = PerformanceTestStep.Start;
                return base.StartCore();
            }
            public override string Name => nameof(StartSensorActivity);
            public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR_UNIT;
        }
        class StartEngineActivity : PerformanceStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.TestStep = PerformanceTestStep.Start;
                return base.StartCore();
            }
            public override string Name => nameof(StartEngineActivity);
            public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR;
        }
        class IdentifyActivity : PerformanceStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                // The stamp must be written before base.StartCore, because the shared buffer is
                // what gets sent.
                sendData.TestStep = PerformanceTestStep.Identify;
                return base.StartCore();
            }
            public override string Name => nameof(IdentifyActivity);
            public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR_UNIT;
        }
        class ResultActivity : PerformanceStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.TestStep = PerformanceTestStep.Result;
                return base.StartCore();
            }
            public override string Name => nameof(ResultActivity);
            public override WinBioNET.Enums.WinBioComponent Target => WinBioNET.Enums.WinBioComponent.WINBIO_COMPONENT_SENSOR;
        }
    }
}
