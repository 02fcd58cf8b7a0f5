/*
 * Drives the flat-end sensor test as a fixed sequence of sub-steps that share one static request
 * object. The steps are: blank frames, waiting for the finger-detect state, a prompted touch
 * capture, touched frames, a result query and a final clean-up. StartCore runs the steps in order
 * and stops at the first failure. It shows a popup and waits a limited time for the user's touch.
 * AssertCore compares the device's bad-pixel counts with the thresholds in the shared request.
 * Start logs those counts, flags failure or timeout in the dispatcher, and always runs the Clean
 * step afterwards.
 */
using Torlanex.TestCore.MsgPack;
using Torlanex.Warpper;
using System;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using System.Threading.Tasks;
using WinBioNET.Enums;
using WinBioNET;
using Torlanex.TestCore.View;

namespace Torlanex.TestCore.Activitys
{
    public sealed class FlatEndActivity : Activity
    {
        public FlatEndActivity()
        {
            // The sub-steps must exist before any message arrives, because the sensor-info handler
            // writes into their shared request.
            InitCombineActivitys();
            // Each time sensor info is decoded elsewhere, its frame size and sensor dimensions are
            // copied into the shared request, so the geometry sent in later flat-end steps matches
            // the attached sensor.
            Messenger.Default.Register<ActivityReceiveMessage<SensorInfoReceiveData>>(this, e =>
            {
                if (e.Content == null)
                    throw new ArgumentNullException(nameof(e));

                FlatEndStepFlowBaseActivity.sendData.FrameSize = e.Content.FrameSize;
                FlatEndStepFlowBaseActivity.sendData.SensorCol = e.Content.SensorCol;
                FlatEndStepFlowBaseActivity.sendData.SensorRow = e.Content.SensorRow;
            });
        }

        public override string Name
        {
            get { return "FlatEndActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return TestCore.ControlType.FlatEnd; }
        }

        public override WinBioNET.Enums.WinBioComponent Target
        {
            get { return WinBioNET.Enums.WinBioComponent.Engine; }
        }

        protected override Torlanex.TestCore.SendData SendParameters
        {
            // This returns the same static object the sub-steps send.
            get { return FlatEndStepFlowBaseActivity.sendData; }
        }

        public override bool Start()
        {
            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(" [{0}] Flat End Test Start...", Singleton<Dispatcher>.Instance.CurrentCount + 1), LogLevel.Inforamtion);

            var result = base.Start();

            // Clean runs after every attempt, whether it passed, failed or timed out, and its own
            // result is ignored.
            combineActivitys[(int)FlatEndTestStep.Clean].Start();
           
            if (!result)
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.FlatEnd;

            // A timeout is reported apart from an ordinary failure, and the bad-pixel figures are
            // skipped because no result was fetched.
            if (IsTimeout)
            {
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.FlatEnd;
                Singleton<LogEntry>.Instance.WriteScreenMessage("   [ Timeout ]", LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteCustomMessage("Timeout: Flat End Test");
            }
            else
            {
                // This holds the object saved by AssertCore. It can be null if the run stopped
                // before the Result step, so the counts below use null-propagation.
                var receiveParameters = ReceiveParameters as MPTestFlatEndReceiveData;
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Get {0} blank frames ... ", FlatEndStepFlowBaseActivity.sendData.BaseNum), LogLevel.Inforamtion);
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Get {0} touched frames ... ", FlatEndStepFlowBaseActivity.sendData.FlatEndNum), LogLevel.Inforamtion);
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Total Bad Pixel Number(<{0}):{1}", FlatEndStepFlowBaseActivity.sendData.Total, receiveParameters?.Total), result ? LogLevel.Inforamtion : LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Local Bad Pixel Number(<{0}):{1}", FlatEndStepFlowBaseActivity.sendData.Local, receiveParameters?.Local), result ? LogLevel.Inforamtion : LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Local Worst Bad Pixel Number(<{0}):{1}", FlatEndStepFlowBaseActivity.sendData.LocalWorst, receiveParameters?.LocalWorst), result ? LogLevel.Inforamtion : LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("   [ {0} ]", result ? "Pass" : "Fail"), result ? LogLevel.Normal : LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteCustomMessage(string.Format("{0}: Flat End test", result ? "PASS" : "FAIL"));
            }

            return result;
        }

        protected override bool StartCore()
        {
            try
            {
                // Base tags the shared request with TestStep Base, so the device takes the blank
                // reference frames (BaseNum, 5 by default).
                if (!combineActivitys[(int)FlatEndTestStep.Base].Start())
                    return false;

                // WaitForFlat is a plain FDTDownActivity. It must succeed before the touch prompt
                // appears.
                if (!combineActivitys[(int)FlatEndTestStep.WaitForFlat].Start())
                    return false;

                Singleton<LogEntry>.Instance.WriteScreenMessage("  Please Touch Sensor...", LogLevel.Inforamtion);

                // The retry suffix shows only after the first attempt: with CurrentRetryCount 1
                // the popup reads "Please Touch Sensor, Try Count: 2...".
                var messageString = $", Try Count: {CurrentRetryCount + 1}";
                var popupMessageView = new PopupMessageView();
                popupMessageView.PopueMessage = $"Please Touch Sensor{(CurrentRetryCount > 0 ? messageString : "")}...";
                popupMessageView.Show();
                // This pumps the UI queue so the popup is drawn before the blocking wait below.
                Application.Current.DoEvents();

                try
                {
                    // The timeout is taken in seconds: it feeds the popup countdown and,
                    // multiplied by 1000, the task wait in milliseconds.
                    var timeout = TimeoutFunc(ControlType.FlatEnd);
                    popupMessageView.TimeoutValue = timeout;
                    popupMessageView.StartTimer();

                    // The capture runs off the UI thread and only serves to detect the touch.
                    // CaptureSampleEnd is called in finally whenever CaptureSampleBegine returned
                    // Ok, even if CaptureSample throws.
                    var task = Task.Factory.StartNew(() =>
                    {
                        if (Singleton<Fingerprint>.Instance.CaptureSampleBegine() != WinBioErrorCode.Ok)
                            return default(CaptureSampleResult);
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

                    if (task.IsCompleted)
                    {
                        IsTimeout = false;
                        var result = task.Result;
                        // WINBIO_E_BAD_CAPTURE still counts as a touch; only a missing result or
                        // another error status ends the test.
                        if (result == null || result.OperationStatus != WinBioErrorCode.Ok && result.OperationStatus != WinBioErrorCode.WINBIO_E_BAD_CAPTURE)
                            return false;
                    }
                    else
                    {
                        // If the task has not finished when the wait returns, the run counts as a
                        // timeout; Start reads IsTimeout to choose its report.
                        IsTimeout = true;
                        return false;
                    }

                    // Touched frames are taken only after a finger was seen, with TestStep
                    // ImageFDTdown in the shared request.
                    if (!combineActivitys[(int)FlatEndTestStep.ImageFDTdown].Start())
                        return false;
                }
                catch (Exception ex)
                {
                    Singleton<LogEntry>.Instance.WriteDebugLog($"Wait CaptureSample Failed, {ex.Message}");
                    return false;
                }
                finally
                {
                    // The popup is closed on every path out of the touch phase, including
                    // exceptions and early returns.
                    popupMessageView.StopTimer();
                    popupMessageView.Close();
                }

                if (!combineActivitys[(int)FlatEndTestStep.Result].Start())
                    return false;

                // The verdict comes from the Result step's reply, not from this activity's own
                // decoding.
                return AssertCore(combineActivitys[(int)FlatEndTestStep.Result].ReceiveParameters);
            }
            finally
            {
                // The biometric session is reopened in the system pool after every run, whatever
                // the outcome.
                Singleton<Fingerprint>.Instance.OpenSession(WinBioPoolType.System);
            }
        }

        protected override bool AssertCore(TestCore.ReceiveData receiveParameters)
        {
            // The reply is stored before the null check, so Start can print the device's counts.
            ReceiveParameters = receiveParameters;
            if (receiveParameters == null)
                return false;

            var mpdata = receiveParameters as MPTestFlatEndReceiveData;

            // A device Pass is only provisional. Each count must also be at or below its limit,
            // and the limits are inclusive. With Total limit 45, a Total of 45 passes and 46 turns
            // the result to Fail. A device Fail is never upgraded.
            if (mpdata.Result == TestResult.Pass)
            {
                var sendData = FlatEndStepFlowBaseActivity.sendData;
                if (mpdata.Total <= sendData.Total && mpdata.Local <= sendData.Local && mpdata.LocalWorst <= sendData.LocalWorst)
                {
                    mpdata.Result = TestResult.Pass;
                }
                else
                {
                    mpdata.Result = TestResult.Fail;
                }
            }
            Singleton<LogEntry>.Instance.WriteDebugLog(mpdata.ToString());
            return mpdata.Result == TestResult.Pass;
        }

        protected override TestCore.ReceiveData DecodingParameters(byte[] buffer)
        {
            // This activity never decodes a reply itself; calling this throws.
            throw new NotSupportedException();
        }

        #region Combine Activity

        /// <summary>
        /// Common base for the flat-end sub-steps. Each subclass only sets TestStep on the shared
        /// static request before the normal send/decode/assert cycle.
        /// </summary>
        private abstract class FlatEndStepFlowBaseActivity : Activity
        {
            /// <summary>
            /// A single static instance is shared by every sub-step and by the outer activity, so a
            /// TestStep or threshold written by one is seen by all.
            /// </summary>
            protected internal static MPTestFlatEndSendData sendData;
            static FlatEndStepFlowBaseActivity()
            {
                // Defaults: 5 blank frames, 20 touched frames with 10 used, and bad-pixel limits
                // Total 45, Local 15 and LocalWorst 8.
                FlatEndStepFlowBaseActivity.sendData = new MPTestFlatEndSendData
                {
                    BaseNum = 5,
                    FlatEndNum = 20,
                    UseFlatEndNum = 10,
                    Total = 45,
                    Local = 15,
                    LocalWorst = 8,
                    ControlType = TestCore.ControlType.FlatEnd
                };
            }

            protected override Torlanex.TestCore.SendData SendParameters
            {
                get
                {
                    // Total is reset on every read: 65 for a GF5216 sensor and 45 otherwise, so a
                    // value set elsewhere does not last past the next send.
                    if (Singleton<Fingerprint>.Instance.SensorType == SensorType.GF5216)
                    {
                        sendData.Total = 65;
                    }
                    else
                    {
                        sendData.Total = 45;
                    }
                    return FlatEndStepFlowBaseActivity.sendData;
                }
            }

            public override string Name
            {
                get { return "FlatEndStepFlowBaseActivity"; }
            }

            public override ControlType ControlType
            {
                get { return TestCore.ControlType.FlatEnd; }
            }

            public override WinBioNET.Enums.WinBioComponent Target
            {
                get { return WinBioNET.Enums.WinBioComponent.Engine; }
            }

            protected override bool AssertCore(TestCore.ReceiveData receiveParameters)
            {
                // Sub-steps only check the transport status; the pixel verdict is judged by the
                // outer AssertCore.
                return receiveParameters.OperationStatus == WinBioErrorCode.Ok;
            }

            protected override TestCore.ReceiveData DecodingParameters(byte[] buffer)
            {
                return ExchangeBase.FromBytes<MPTestFlatEndReceiveData>(buffer);
            }
        }

        private class BaseActivity : FlatEndStepFlowBaseActivity
        {
            #region Override Methods

            protected override bool StartCore()
            {
                // TestStep has to be set before base.StartCore, because the request is read during
                // that call.
                FlatEndStepFlowBaseActivity.sendData.TestStep = FlatEndTestStep.Base;
                return base.StartCore();
            }

            #endregion Override Methods

            public override string Name
            {
                get { return "BaseActivity"; }
            }
        }

        private class ImageFDTdownActivity : FlatEndStepFlowBaseActivity
        {
            #region Override Methods

            protected override bool StartCore()
            {
                FlatEndStepFlowBaseActivity.sendData.TestStep = FlatEndTestStep.ImageFDTdown;
                return base.StartCore();
            }

            #endregion Override Methods

            public override string Name
            {
                get { return "ImageFDTdownActivity"; }
            }
        }

        private class ResultActivity : FlatEndStepFlowBaseActivity
        {
            #region Override Methods

            protected override bool StartCore()
            {
                FlatEndStepFlowBaseActivity.sendData.TestStep = FlatEndTestStep.Result;
                return base.StartCore();
            }

            #endregion Override Methods

            public override string Name
            {
                get { return "ResultActivity"; }
            }
        }

        private class CleanActivity : FlatEndStepFlowBaseActivity
        {
            #region Override Methods

            protected override bool StartCore()
            {
                FlatEndStepFlowBaseActivity.sendData.TestStep = FlatEndTestStep.Clean;
                return base.StartCore();
            }

            #endregion Override Methods

            public override string Name
            {
                get { return "CleanActivity"; }
            }
        }

        Activity[] combineActivitys;

        /// <summary>
        /// Init Activitys
        /// </summary>
        private void InitCombineActivitys()
        {
            // The array has one slot per FlatEndTestStep value and is indexed by the value cast to
            // int. The enum values must therefore run from zero without gaps.
            combineActivitys = new Activity[Enum.GetValues(typeof(FlatEndTestStep)).Length];

            combineActivitys[(int)FlatEndTestStep.Base] = new BaseActivity();
            combineActivitys[(int)FlatEndTestStep.ImageFDTdown] = new ImageFDTdownActivity();
            combineActivitys[(int)FlatEndTestStep.WaitForFlat] = new FDTDownActivity();
            combineActivitys[(int)FlatEndTestStep.Result] = new ResultActivity();
            combineActivitys[(int)FlatEndTestStep.Clean] = new CleanActivity();
        }

        #endregion Combine Activity
    }
}
