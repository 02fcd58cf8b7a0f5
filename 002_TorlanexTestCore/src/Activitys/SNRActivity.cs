/*
 * Runs the SNR check as a chain of step activities held in combineActivitys. The nested steps
 * share one static SNRSendData, and each sets TestStep before sending it. StartCore drives Base,
 * FDTDown, a user touch captured through Fingerprint, ImageFDTdown and then Result, and AssertCore
 * copies the Result reply into ReceiveParameters. Start wraps base.Start, always runs the Clean
 * step afterwards, and logs signal, noise and ratio. It sets ErrorFlag.SNR on the Dispatcher on
 * failure, timeout or missing data.
 */
using System;
using WinBioNET.Enums;
using Torlanex.TestCore.View;
using System.Windows;
using System.Threading.Tasks;
using Torlanex.Warpper;

namespace Torlanex.TestCore.Activitys
{
    public class SNRActivity : Activity
    {
        private SendData sendData;
        /// <summary>
        /// Step activities indexed by (Int32)FlatEndTestStep, filled by InitCombineActivitys.
        /// </summary>
        private Activity[] combineActivitys;

        public SNRActivity()
        {
            this.InitCombineActivitys();
            sendData = new SendData() { ControlType = ControlType };
        }

        public override string Name
        {
            get { return "SNRActivity"; }
        }

        public override ControlType ControlType
        {
            get { return TestCore.ControlType.SNR; }
        }

        protected override SendData SendParameters
        {
            get { return sendData; }
        }

        public override WinBioComponent Target
        {
            get
            {
                // Customer8 targets NORDALIA and every other customer BioServer. The step
                // activities pick their own target from the TEE platform instead.
                if (Singleton<TestConfig>.Instance.Customer == CustomerType.Customer8)
                {
                    return WinBioComponent.NORDALIA;
                }
                return WinBioComponent.BioServer;
            }
        }

        public override bool Start()
        {
            Singleton<LogEntry>.Instance.WriteScreenMessage(
                string.Format(" [{0}] SNR Test Start...", Singleton<Dispatcher>.Instance.CurrentCount + 1),
                LogLevel.Inforamtion);

            // Cleared so a reply from an earlier run is never reported. It is set again only when
            // AssertCore runs on the Result step, so an early failure leaves it null and the N/A
            // branch below is logged.
            this.ReceiveParameters = null;

            Boolean flag = base.Start();

            // The Clean step runs after every attempt, pass or fail, and its own result is
            // ignored.
            combineActivitys[(Int32)FlatEndTestStep.Clean].Start();

            if (!flag)
            {
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.SNR;
            }

            // A timeout also sets ErrorFlag.SNR. Because flags are OR-ed in, setting it twice has
            // no further effect.
            if (this.IsTimeout)
            {
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.SNR;
                Singleton<LogEntry>.Instance.WriteScreenMessage("   [ Timeout ]", LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteCustomMessage("Timeout: SNR Test");
            }
            else
            {
                // Holds the Result step's reply, copied there by AssertCore.
                var recvData = this.ReceiveParameters as MPTestSNRReceiveData;
                if (recvData != null)
                {
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Signal Value: {0}", recvData.Signal), flag ? LogLevel.Inforamtion : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Noise Value: {0}", recvData.Noise), flag ? LogLevel.Inforamtion : LogLevel.Error);
                    // The ratio label shows the threshold from the shared step send data, 35 as
                    // set in its static constructor.
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Signal Noise Ratio[{0}]: {1}", SNRStepFlowBaseActivity.sendData.Threshold, recvData.SNR), flag ? LogLevel.Inforamtion : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("   [ {0} ]", flag ? "Pass" : "Fail"), flag ? LogLevel.Inforamtion : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteCustomMessage(
                        string.Format("{0}: SNR test [Signal Value: {1}, Noise Value: {2}, Signal Noise Ratio(35): {3}]",
                                      flag ? "PASS" : "FAIL",
                                      recvData.Signal, recvData.Noise, recvData.SNR));
                }
                else
                {
                    // Missing Result data marks the SNR error even when flag is true. The note
                    // below tells the operator not to touch the sensor before the prompt.
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.SNR;
                    Singleton<LogEntry>.Instance.WriteScreenMessage("  Signal Value: N/A", flag ? LogLevel.Inforamtion : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteScreenMessage("  Noise Value: N/A", flag ? LogLevel.Inforamtion : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("  Signal Noise Ratio[{0}]: N/A", SNRStepFlowBaseActivity.sendData.Threshold), flag ? LogLevel.Inforamtion : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("   [ {0} ]", flag ? "Pass" : "Fail"), flag ? LogLevel.Inforamtion : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteCustomMessage(string.Format("{0}: SNR test [Signal Value: N/A, Noise Value: N/A, Signal Noise Ratio(35): N/A]",
                                      flag ? "PASS" : "FAIL"));
                    Singleton<LogEntry>.Instance.WriteScreenMessage("  Note: Ensure sensor is not touched before touch request!", LogLevel.Error);
                }
            }

            return flag;
        }

        /// <summary>
        /// Runs the steps in a fixed order and stops at the first failure: Base, FDTDown, the touch
        /// capture, ImageFDTdown, then Result. The Result reply decides the outcome through
        /// AssertCore.
        /// </summary>
        protected override bool StartCore()
        {
            try
            {
                if (!combineActivitys[(Int32)FlatEndTestStep.Base].Start())
                {
                    return false;
                }

                if (!combineActivitys[(Int32)FlatEndTestStep.FDTDown].Start())
                {
                    return false;
                }

                Singleton<LogEntry>.Instance.WriteScreenMessage("  Please Touch Sensor...", LogLevel.Inforamtion);

                // The try count appears only on retries. A CurrentRetryCount of 0 shows "Please
                // Touch Sensor...", while 1 shows "Please Touch Sensor, Try Count: 2...".
                String tryCountTitle = String.Format(", Try Count: {0}", this.CurrentRetryCount + 1);
                var ignoreWaitWindow = new PopupMessageView();
                ignoreWaitWindow.PopueMessage = String.Format(
                    "Please Touch Sensor{0}...",
                    this.CurrentRetryCount > 0 ? tryCountTitle : "");
                ignoreWaitWindow.Show();
                ApplicationExtension.DoEvents(Application.Current);

                try
                {
                    // The same value goes to the popup and, multiplied by 1000, to IntervalWait;
                    // for example, 10 gives 10000.
                    Int32 timeout = TimeoutFunc(ControlType.SNR);
                    ignoreWaitWindow.TimeoutValue = timeout;
                    ignoreWaitWindow.StartTimer();

                    // The capture runs on a worker task, so this thread can stop waiting after the
                    // timeout instead of blocking on the sensor.
                    var captureTask = Task.Factory.StartNew(() =>
                        {
                            return Singleton<Fingerprint>.Instance.CaptureSampleEx();
                        });

                    captureTask.IntervalWait(timeout * 1000);

                    // A capture still running when the wait ends counts as a timeout. Start reads
                    // IsTimeout to log it.
                    if (captureTask.IsCompleted)
                    {
                        this.IsTimeout = false;
                        var captureResult = captureTask.Result;
                        // WINBIO_E_BAD_CAPTURE is accepted like Ok, so only a null result or any
                        // other status ends the test here.
                        if (captureResult == null ||
                            (captureResult.OperationStatus != WinBioErrorCode.Ok &&
                             captureResult.OperationStatus != WinBioErrorCode.WINBIO_E_BAD_CAPTURE))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        this.IsTimeout = true;
                        return false;
                    }

                    if (!combineActivitys[(Int32)FlatEndTestStep.ImageFDTdown].Start())
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the capture or the ImageFDTdown step is written to the
                    // debug log and fails the test.
                    Singleton<LogEntry>.Instance.WriteDebugLog(String.Format("Wait CaptureSample Failed, {0}", ex.Message));
                    return false;
                }
                finally
                {
                    // The popup is stopped and closed on every path, including timeouts and
                    // exceptions.
                    ignoreWaitWindow.StopTimer();
                    ignoreWaitWindow.Close();
                }

                if (!combineActivitys[(Int32) FlatEndTestStep.Result].Start())
                {
                    return false;
                }

                // The outcome is judged on the Result step's reply, not on this activity's own.
                return this.AssertCore(combineActivitys[(Int32) FlatEndTestStep.Result].ReceiveParameters);
            }
            finally
            {
                // Reopens a System pool session on every exit, including the early returns above.
                Singleton<Fingerprint>.Instance.OpenSession(WinBioPoolType.System);
            }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            // Stores the reply so Start can print its signal, noise and ratio.
            this.ReceiveParameters = receiveParameters;
            var r = (receiveParameters != null &&
                    receiveParameters.OperationStatus == WinBioErrorCode.Ok);

            var recvData = receiveParameters as MPTestSNRReceiveData;

            // Passes only with a non-null reply, an Ok status, and an MPTestSNRReceiveData whose
            // Result is Pass.
            return r && (recvData != null && recvData.Result == TestResult.Pass);
        }

        public override bool IsEnable
        {
            get
            {
                return Singleton<TestConfig>.Instance.Customer == CustomerType.Customer2
                    || Singleton<TestConfig>.Instance.Customer == CustomerType.Customer8;
            }
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            // This activity decodes nothing itself; replies are decoded by the step activities.
            throw new NotSupportedException();
        }

        private void InitCombineActivitys()
        {
            // One slot per FlatEndTestStep member, so each step value used as an index must be
            // below that member count.
            this.combineActivitys = new Activity[Enum.GetValues(typeof(FlatEndTestStep)).Length];
            this.combineActivitys[(Int32)FlatEndTestStep.Base] = new BaseActivity();
            this.combineActivitys[(Int32)FlatEndTestStep.FDTDown] = new FDTDownActivity();
            this.combineActivitys[(Int32)FlatEndTestStep.ImageFDTdown] = new ImageFDTdownActivity();
            this.combineActivitys[(Int32)FlatEndTestStep.Result] = new ResultActivity();
            this.combineActivitys[(Int32)FlatEndTestStep.Clean] = new CleanActivity();
        }

        private abstract class SNRStepFlowBaseActivity : Activity
        {
            /// <summary>
            /// One send object shared by every step. Each step overwrites TestStep before sending,
            /// so steps must not run concurrently.
            /// </summary>
            protected internal static SNRSendData sendData;


            static SNRStepFlowBaseActivity()
            {
                // Defaults are the Base step, factor 16, threshold 35 and 30 images. The step
                // classes below change only TestStep.
                sendData = new SNRSendData()
                {
                    TestStep = FlatEndTestStep.Base,
                    ControlType = TestCore.ControlType.SNR,
                    Factor = 16.0F,
                    Threshold = 35.0F,
                    ImageNumber = 30,
                };
            }

            protected override SendData SendParameters
            {
                get { return SNRStepFlowBaseActivity.sendData; }
            }

            public override string Name
            {
                get { return "SNRStepFlowBaseActivity"; }
            }

            public override ControlType ControlType
            {
                get { return TestCore.ControlType.SNR; }
            }

            public override WinBioComponent Target
            {
                get
                {
                    // On the Qsee platform the steps target NORDALIA, otherwise BioServer.
                    if (Singleton<TestConfig>.Instance.DynamicParams.Platform == TEEPlatform.Qsee)
                    {
                        return WinBioComponent.NORDALIA;
                    }
                    return WinBioComponent.BioServer;
                }
            }

            protected override bool AssertCore(ReceiveData receiveParameters)
            {
                // A step passes on an Ok operation status alone. The pass or fail Result is
                // checked by SNRActivity.AssertCore.
                return receiveParameters.OperationStatus == WinBioErrorCode.Ok;
            }

            protected override ReceiveData DecodingParameters(byte[] buffer)
            {
                return ExchangeBase.FromBytes<MPTestSNRReceiveData>(buffer);
            }
        }

        private sealed class BaseActivity : SNRStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                // Sets the shared step value before the base run sends the shared data. The
                // sibling steps below do the same with their own step.
                SNRStepFlowBaseActivity.sendData.TestStep = FlatEndTestStep.Base;
                return base.StartCore();
            }

            public override string Name
            {
                get { return "BaseActivity"; }
            }
        }

        private sealed class ImageFDTdownActivity : SNRStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                SNRStepFlowBaseActivity.sendData.TestStep = FlatEndTestStep.ImageFDTdown;
                return base.StartCore();
            }

            public override string Name
            {
                get { return "ImageFDTdownActivity"; }
            }
        }

        private sealed class ResultActivity : SNRStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                SNRStepFlowBaseActivity.sendData.TestStep = FlatEndTestStep.Result;
                return base.StartCore();
            }

            public override string Name
            {
                get { return "ResultActivity"; }
            }
        }

        private sealed class CleanActivity : SNRStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                // Clean is the step that Start runs after every attempt.
                SNRStepFlowBaseActivity.sendData.TestStep = FlatEndTestStep.Clean;
                return base.StartCore();
            }

            public override string Name
            {
                get { return "CleanActivity"; }
            }
        }
    }
}
