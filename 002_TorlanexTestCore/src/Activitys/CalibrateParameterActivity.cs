/*
 * Runs a sensor calibration test as a chain of device requests that share one static send buffer,
 * then checks the returned readings against fixed ranges. Start checks the config flag and calls
 * the base Start. StartCore runs the Base and FdtDown steps, asks the operator to touch the sensor
 * while a capture runs on a worker, then runs the Image and Result steps and passes the Result
 * reply to AssertCore. AssertCore keeps that reply in ReceiveParameters, which Start reads for the
 * range checks, error flag and log. Each step writes its ActionType into the shared buffer, so
 * steps must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.TestCore.View;
using Torlanex.Warpper;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public class CalibrateParameterActivity : Activity
    {
        /// <summary>
        /// Step activities indexed by the integer value of CalibrateParameterActionType; filled
        /// once by InitCombineActivitys in the constructor.
        /// </summary>
        private Activity[] combineActivitys;
        /// <summary>
        /// Selects which set of ranges in ThresholdValueMap applies; CurrentSensorVoltType picks
        /// the value.
        /// </summary>
        enum SensorVoltType
        {
            Volt_8_15_Positive = 0,
            Volt_10_Inverse = 1,
        }

        /// <summary>
        /// Lower (Item1) and upper (Item2) bounds per voltage type for each reading Start checks.
        /// Base and Touch are inclusive at both ends, Min is exclusive at the top, so for
        /// Volt_8_15_Positive an AvgBaseRawData of 3200 passes while a MinTouchRawData of 2600
        /// fails. Volt_10_Inverse has no Min entry, so any Min lookup must stay behind the
        /// voltage-type test.
        /// </summary>
        private Dictionary<SensorVoltType, Dictionary<string, Tuple<int, int>>> ThresholdValueMap = new Dictionary<SensorVoltType, Dictionary<string, Tuple<int, int>>>
        {
            {
                SensorVoltType.Volt_8_15_Positive,
                new Dictionary<string, Tuple<int, int>>
                {
                    { "Base", new Tuple<int, int>(1500, 3200) },
                    { "Touch", new Tuple<int, int>(600, 2600) },
                    { "Min", new Tuple<int, int>(600, 2600) },
                }
            },
            {
                SensorVoltType.Volt_10_Inverse,
                new Dictionary<string, Tuple<int, int>>
                {
                    { "Base", new Tuple<int, int>(700, 3000) },
                    { "Touch", new Tuple<int, int>(1500, 3500) },
                }
            },
        };

        public CalibrateParameterActivity()
        {
            // Copies sensor geometry from each SensorInfoReceiveData message into the shared step
            // buffer, so later steps send the frame size, columns and rows of the latest
            // sensor-info reply; a message with null content throws.
            Messenger.Default.Register<ActivityReceiveMessage<SensorInfoReceiveData>>(this, e =>
            {
                if (e.Content == null)
                {
                    throw new ArgumentNullException("e");
                }
                CalibrateStepFlowBaseActivity.sendData.FrameSize = e.Content.FrameSize;
                CalibrateStepFlowBaseActivity.sendData.SensorCol = e.Content.SensorCol;
                CalibrateStepFlowBaseActivity.sendData.SensorRow = e.Content.SensorRow;
            });

            // Steps are built once per instance, but every one of them writes the same static
            // buffer.
            InitCombineActivitys();
        }

        /// <summary>
        /// The switch has only a default case, so every product id maps to Volt_8_15_Positive and
        /// the Volt_10_Inverse ranges are not reached through this property.
        /// </summary>
        private SensorVoltType CurrentSensorVoltType
        {
            get
            {
                switch ((ProductID)Singleton<Fingerprint>.Instance.ProductId)
                {
                    default:
                        return SensorVoltType.Volt_8_15_Positive;
                }
            }
        }

        /// <summary>
        /// Common base for the calibration steps: a subclass only sets ActionType on the shared
        /// buffer before sending, replies decode as MPTestCalibrateParameterReceiveData, and a step
        /// passes only when the status is S_OK.
        /// </summary>
        abstract class CalibrateStepFlowBaseActivity : Activity
        {
            /// <summary>
            /// Shared by every step and by the outer SendParameters; it starts with ActionType
            /// Base, and whichever step ran last leaves its own ActionType in it.
            /// </summary>
            protected internal static MPTestCalibrateParameterSendData sendData =
                        new MPTestCalibrateParameterSendData
                {
                    ControlType = ControlType.CalibrateParameter,
                    ActionType = CalibrateParameterActionType.Base
                };

            public override string Name
            {
                get { return "CalibrateStepFlowBaseActivity"; }
            }

            public override ControlType ControlType
            {
                get { return ControlType.CalibrateParameter; }
            }

            protected override SendData SendParameters
            {
                get { return sendData; }
            }

            protected override bool AssertCore(ReceiveData receiveParameters)
            {
                return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.S_OK;
            }

            protected override ReceiveData DecodingParameters(byte[] buffer)
            {
                return ExchangeBase.FromBytes<MPTestCalibrateParameterReceiveData>(buffer);
            }
        }

        class CleanActivity : CalibrateStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                // Set before base.StartCore so the shared buffer names Cleanup, not the action
                // left by the previous step, when the base runs.
                sendData.ActionType = CalibrateParameterActionType.Cleanup;
                return base.StartCore();
            }

            public override WinBioComponent Target
            {
                get { return WinBioComponent.Coverage; }
            }

            public override string Name
            {
                get { return "CleanActivity"; }
            }
        }

        class BaseDataActivity : CalibrateStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.ActionType = CalibrateParameterActionType.Base;
                return base.StartCore();
            }

            public override WinBioComponent Target
            {
                get { return WinBioComponent.Coverage; }
            }

            public override string Name
            {
                get { return "BaseDataActivity"; }
            }
        }

        class ImageDataActivity : CalibrateStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.ActionType = CalibrateParameterActionType.Image;
                return base.StartCore();
            }

            public override WinBioComponent Target
            {
                get { return WinBioComponent.Coverage; }
            }

            public override string Name
            {
                get { return "ImageDataActivity"; }
            }
        }

        class ResultActivity : CalibrateStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.ActionType = CalibrateParameterActionType.Result;
                return base.StartCore();
            }

            public override WinBioComponent Target
            {
                get { return WinBioComponent.Coverage; }
            }

            public override string Name
            {
                get { return "ResultActivity"; }
            }
        }

        public override string Name
        {
            get { return "CalibrateParameter"; }
        }

        public override ControlType ControlType
        {
            get { return ControlType.CalibrateParameter; }
        }

        protected override SendData SendParameters
        {
            get { return CalibrateStepFlowBaseActivity.sendData; }
        }

        public override WinBioComponent Target
        {
            get { return WinBioComponent.Coverage; }
        }

        /// <summary>
        /// Receives the Result step's reply from StartCore, keeps it in ReceiveParameters for Start
        /// and logs the three raw readings; it passes on any S_OK reply and leaves the range checks
        /// to Start.
        /// </summary>
        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            this.ReceiveParameters = receiveParameters;
            if (receiveParameters != null)
            {
                MPTestCalibrateParameterReceiveData receiveData = (receiveParameters as MPTestCalibrateParameterReceiveData);
                Singleton<LogEntry>.Instance.WriteDebugLog(string.Format("AvgBaseRawData: {0}, AvgTouchRawData: {1}, MinTouchRawData, {2}",
                        receiveData.AvgBaseRawData, receiveData.AvgTouchRawData, receiveData.MinTouchRawData));
            }
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.S_OK;
        }

        /// <summary>
        /// The outer activity decodes no buffer of its own; its reply comes from the Result step
        /// through AssertCore.
        /// </summary>
        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns false at the first step that fails, and the outer finally still runs on each of
        /// those returns.
        /// </summary>
        protected override bool StartCore()
        {
            try
            {
                // Base and then FdtDown must finish before the operator is asked to touch the
                // sensor.
                if (!combineActivitys[(int)CalibrateParameterActionType.Base].Start())
                {
                    return false;
                }
                if (!combineActivitys[(int)CalibrateParameterActionType.FdtDown].Start())
                {
                    return false;
                }
                Singleton<LogEntry>.Instance.WriteScreenMessage("  Please Touch Sensor...", LogLevel.Inforamtion);
                // The try count shows only on retries: with CurrentRetryCount 0 the popup reads
                // "Please Touch Sensor...", with 1 it adds ", Try Count: 2".
                var addInfo = string.Format(", Try Count: {0}", CurrentRetryCount + 1);
                var mView = new PopupMessageView
                {
                    PopueMessage = string.Format("Please Touch Sensor{0}...", CurrentRetryCount > 0 ? addInfo : "")
                };
                mView.Show();
                // Lets pending UI events run so the popup is drawn before this thread starts
                // waiting.
                ApplicationExtension.DoEvents(Application.Current);
                try
                {
                    // The same value drives the popup countdown and, multiplied by 1000, the wait
                    // on the capture task; a value of 10 gives a wait of 10000.
                    int timeoutValue = Activity.TimeoutFunc(ControlType.CalibrateParameter);
                    mView.TimeoutValue = timeoutValue;
                    mView.StartTimer();
                    // Capture runs on a worker so the wait can give up; CaptureSampleEnd follows
                    // CaptureSample even if it throws, while a failed CaptureSampleBegine yields
                    // null with no End call.
                    var task = Task.Factory.StartNew<CaptureSampleResult>(() =>
                    {
                        if (Singleton<Fingerprint>.Instance.CaptureSampleBegine() != WinBioErrorCode.S_OK)
                        {
                            return null;
                        }
                        try
                        {
                            return Singleton<Fingerprint>.Instance.CaptureSample();
                        }
                        finally
                        {
                            Singleton<Fingerprint>.Instance.CaptureSampleEnd();
                        }
                    });

                    task.IntervalWait(timeoutValue * 1000);
                    if (task.IsCompleted)
                    {
                        IsTimeout = false;
                        var captureSampleResult = task.Result;
                        // A bad capture is accepted like S_OK, so a poor image still counts as a
                        // touch; only a null result or any other status fails here.
                        if (captureSampleResult == null || 
                            (captureSampleResult.OperationStatus != WinBioErrorCode.S_OK 
                            && captureSampleResult.OperationStatus != WinBioErrorCode.WINBIO_E_BAD_CAPTURE))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Start reads this flag and reports Timeout instead of the range results.
                        IsTimeout = true;
                        return false;
                    }

                    // Image runs only after a capture finished within the wait.
                    if (!combineActivitys[(int)CalibrateParameterActionType.Image].Start())
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the wait, the task result or the Image step is logged and
                    // fails the test; the popup is stopped and closed in finally either way.
                    Singleton<LogEntry>.Instance.WriteDebugLog(string.Format("Wait CaptureSample Failed, {0}", ex.Message));
                    return false;
                }
                finally
                {
                    mView.StopTimer();
                    mView.Close();
                }
                // The Result step's own return value is ignored; pass or fail comes from
                // AssertCore on the reply that step stored.
                combineActivitys[(int)CalibrateParameterActionType.Result].Start();
                return AssertCore(combineActivitys[(int)CalibrateParameterActionType.Result].ReceiveParameters);
            }
            finally
            {
                // Cleanup is sent and the System pool session reopened on every exit, including
                // early returns and exceptions.
                combineActivitys[(int)CalibrateParameterActionType.Cleanup].Start();
                Singleton<Fingerprint>.Instance.OpenSession(WinBioPoolType.System);
            }
        }

        /// <summary>
        /// Returns false with no log and no error flag when the config does not support
        /// calibration.
        /// </summary>
        public override bool Start()
        {
            if (!Singleton<TestConfig>.Instance.IsSupportCaliParameter)
            {
                return false;
            }
            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(" [{0}] Calibration Parameter Test Start...", Singleton<Dispatcher>.Instance.CurrentCount + 1), LogLevel.Inforamtion);
            var result = base.Start();
            if (!result)
            {
                // Each failure path ORs the same CaliParameter bit, so setting it more than once
                // changes nothing further.
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.CaliParameter;
            }
            if (IsTimeout)
            {
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.CaliParameter;
                Singleton<LogEntry>.Instance.WriteScreenMessage("   [ Timeout ]", LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteCustomMessage("Timeout: Calibration Parameter Test");
            }
            else
            {
                // This is the reply AssertCore stored from the Result step.
                var receiveData = this.ReceiveParameters as MPTestCalibrateParameterReceiveData;
                if (receiveData == null)
                {
                    Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.CaliParameter;
                    Singleton<LogEntry>.Instance.WriteScreenMessage("   Fail, Null Response Message ]", LogLevel.Error);
                }
                else
                {
                    var avgBaseRawDataResult = false;
                    var avgTouchRawDataResult = false;
                    var minTouchRawDataResult = false;
                    // Each range check takes the value of result rather than true, so when the run
                    // failed every reading reports Not In Range even if it lies inside its bounds.
                    if (receiveData.AvgBaseRawData >= ThresholdValueMap[CurrentSensorVoltType]["Base"].Item1
                        && receiveData.AvgBaseRawData <= ThresholdValueMap[CurrentSensorVoltType]["Base"].Item2)
                    {
                        avgBaseRawDataResult = result;
                    }
                    if (receiveData.AvgTouchRawData >= ThresholdValueMap[CurrentSensorVoltType]["Touch"].Item1
                        && receiveData.AvgTouchRawData <= ThresholdValueMap[CurrentSensorVoltType]["Touch"].Item2)
                    {
                        avgTouchRawDataResult = result;
                    }
                    // The voltage-type test comes first so the Min key, absent for
                    // Volt_10_Inverse, is never looked up for that type.
                    if (CurrentSensorVoltType == SensorVoltType.Volt_8_15_Positive
                        && receiveData.MinTouchRawData >= ThresholdValueMap[CurrentSensorVoltType]["Min"].Item1
                        && receiveData.MinTouchRawData < ThresholdValueMap[CurrentSensorVoltType]["Min"].Item2)
                    {
                        minTouchRawDataResult = result;
                    }

                    // Min counts only for Volt_8_15_Positive. Example: Base 2000, Touch 1000 and
                    // Min 2600 give true, true and false, so the final result is Fail.
                    var finalResult = avgBaseRawDataResult && avgTouchRawDataResult;

                    if (CurrentSensorVoltType == SensorVoltType.Volt_8_15_Positive)
                    {
                        finalResult &= minTouchRawDataResult;
                    }

                    if (!finalResult)
                    {
                        Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.CaliParameter;
                    }

                    Singleton<LogEntry>.Instance.WriteScreenMessage(
                        string.Format("  Average Base Raw Data ({0}) {1} In Range [{2},{3}]",
                            receiveData.AvgBaseRawData, avgBaseRawDataResult ? "" : "Not",
                            ThresholdValueMap[CurrentSensorVoltType]["Base"].Item1,
                            ThresholdValueMap[CurrentSensorVoltType]["Base"].Item2),
                        avgBaseRawDataResult ? LogLevel.Inforamtion : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteScreenMessage(
                        string.Format("  Average Touch Raw Data ({0}) {1} In Range [{2},{3}]",
                            receiveData.AvgTouchRawData, avgTouchRawDataResult ? "" : "Not",
                            ThresholdValueMap[CurrentSensorVoltType]["Touch"].Item1,
                            ThresholdValueMap[CurrentSensorVoltType]["Touch"].Item2),
                        avgTouchRawDataResult ? LogLevel.Inforamtion : LogLevel.Error);
                    if (CurrentSensorVoltType == SensorVoltType.Volt_8_15_Positive)
                    {
                        // The closing parenthesis in this range text matches the exclusive upper
                        // bound used for Min.
                        Singleton<LogEntry>.Instance.WriteScreenMessage(
                            string.Format("  Minimum Touch Raw Data ({0}) {1} In Range [{2},{3})",
                                receiveData.MinTouchRawData, minTouchRawDataResult ? "" : "Not",
                                ThresholdValueMap[CurrentSensorVoltType]["Min"].Item1,
                                ThresholdValueMap[CurrentSensorVoltType]["Min"].Item2),
                            minTouchRawDataResult ? LogLevel.Inforamtion : LogLevel.Error);
                    }

                    Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("   [ {0} ]",
                        finalResult ? "Pass" : "Fail"), finalResult ? LogLevel.Success : LogLevel.Error);
                    Singleton<LogEntry>.Instance.WriteCustomMessage(string.Format("{0}: Calibration Parameter Test",
                        finalResult ? "PASS" : "FAIL"));
                }
            }

            // Returns only the outcome of the run; the range verdict affects just the error flag
            // and the log.
            return result;
        }

        /// <summary>
        /// The array length is the number of CalibrateParameterActionType values, so each value
        /// used as an index must be below that count.
        /// </summary>
        private void InitCombineActivitys()
        {
            combineActivitys = new Activity[Enum.GetValues(typeof(CalibrateParameterActionType)).Length];
            combineActivitys[(int)CalibrateParameterActionType.Base] = new BaseDataActivity();
            combineActivitys[(int)CalibrateParameterActionType.Image] = new ImageDataActivity();
            combineActivitys[(int)CalibrateParameterActionType.Result] = new ResultActivity();
            combineActivitys[(int)CalibrateParameterActionType.Cleanup] = new CleanActivity();
            combineActivitys[(int)CalibrateParameterActionType.FdtDown] = new FDTDownActivity();
        }
    }
}
