/*
 * Runs a pixel open/short test as an ordered chain of step activities that all share one static
 * send-data object, and each step stamps its own step value on it before sending. Sensor geometry
 * and OTP bytes arrive through messenger broadcasts, and OTP data must have been received before a
 * run can start. The chain measures before a DAC change, applies the change, measures again, sends
 * the restore step, and then asks for a verdict using a threshold that depends on sensor type and
 * OTP contents. A Clean step follows every run, and the outcome is logged and recorded in the
 * dispatcher's error flags.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using Torlanex.Warpper;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public sealed class PixelOpenShortActivity : Activity
    {
        /// <summary>
        /// Scale factor used only in the Sharp98S threshold formula in StartCore.
        /// </summary>
        private const double CONSTANT_OPRN_SHORT_K_COEFFICIENCY = 0.312;

        /// <summary>
        /// Last OTP payload broadcast to this instance, overwritten by each new broadcast;
        /// StartCore refuses to run while it or its OTP array is null.
        /// </summary>
        private MPTestCheckOTPReceiveData OTPData;
        
        #region PixelOpenShortStepFlow Activity Array

        /// <summary>
        /// Step activities indexed by casting a PixelOpenShortTestStep value to int, so every step
        /// that StartCore or Start uses must have been placed here by InitCombineActivitys.
        /// </summary>
        private PixelOpenShortStepFlowBaseActivity[] combineActivitys;

        #endregion

        public PixelOpenShortActivity()
        {
            InitCombineActivitys();

            // Both handlers are registered with this instance as recipient, so the broadcast data
            // lands on this object and on the shared static send data.
            Messenger.Default.Register<ActivityReceiveMessage<MPTestCheckOTPReceiveData>>(this, e =>
            {
                OTPData = e.Content;
            });
            Messenger.Default.Register<ActivityReceiveMessage<SensorInfoReceiveData>>(this, e =>
            {
                if (null == e.Content)
                {
                    throw new ArgumentNullException(nameof(e));
                }

                // Writes into the static shared send data, so every step activity sends the latest
                // frame size, column count and row count without holding its own copy.
                PixelOpenShortStepFlowBaseActivity.sendData.CommonFrameSize = e.Content.FrameSize;
                PixelOpenShortStepFlowBaseActivity.sendData.CommonSensorCol = e.Content.SensorCol;
                PixelOpenShortStepFlowBaseActivity.sendData.CommonSensorRow = e.Content.SensorRow;
            });
        }

        public override string Name => nameof(PixelOpenShortActivity).Replace("Activity", "");

        public override ControlType ControlType => ControlType.PixelOpenShort;

        public override WinBioComponent Target => WinBioComponent.Engine;

        /// <summary>
        /// Returns the same object the step activities mutate, so the outer activity exposes
        /// whatever step and thresholds were last set.
        /// </summary>
        protected override SendData SendParameters => PixelOpenShortStepFlowBaseActivity.sendData;

        protected override bool StartCore()
        {
            // Without OTP data the Sharp98S threshold cannot be computed, so the run fails before
            // any step is sent.
            if (null == OTPData || null == OTPData.OTP) return false;

            // The before-change step has no Target of its own; it is sent to the engine first, and
            // that send must succeed.
            combineActivitys[(int)PixelOpenShortTestStep.BeforeDACChange].Target = WinBioComponent.Engine;
            if (!combineActivitys[(int)PixelOpenShortTestStep.BeforeDACChange].Start()) return false;

            // The same step is then sent to the sensor; its result is not checked, so the sequence
            // continues either way.
            combineActivitys[(int)PixelOpenShortTestStep.BeforeDACChange].Target = WinBioComponent.Sensor;
            combineActivitys[(int)PixelOpenShortTestStep.BeforeDACChange].Start();

            if (!combineActivitys[(int)PixelOpenShortTestStep.UpdateDAC].Start()) return false;
            // When the after-change step fails, the BackToOriginal step is still sent before
            // returning false; on the success path it is sent once below instead.
            if (!combineActivitys[(int)PixelOpenShortTestStep.AfterDACChange].Start())
            {
                combineActivitys[(int)PixelOpenShortTestStep.BackToOriginal].Start();
                return false;
            }
            if (!combineActivitys[(int)PixelOpenShortTestStep.BackToOriginal].Start()) return false;

            //for some chip
            if (Singleton<Fingerprint>.Instance.SensorType == SensorType.Sensor_Sharp98S)
            {
                // Default used when the OTP byte at index 23 is zero; for example 0x7F (127) gives
                // 0.312 * 26 * 127 / 3 = 343.4, truncated to a Thre of 343.
                byte dacbackValue = 0x7F;
                //Gain_DAC_Value In OTP
                if (0x00 != OTPData.OTP[23])
                {
                    // A nonzero OTP byte is incremented first; for example 0x3F (63) becomes 64,
                    // giving 0.312 * 26 * 64 / 3 = 173.06, so Thre is 173.
                    dacbackValue = (byte)(OTPData.OTP[23] + 1);
                }
                PixelOpenShortStepFlowBaseActivity.sendData.Thre = (ushort)(CONSTANT_OPRN_SHORT_K_COEFFICIENCY * 26 * dacbackValue / 3);
            }
            else
            {
                // Any other sensor type sets Thre back to 320, overwriting a value left in the
                // shared static data by an earlier Sharp98S run.
                PixelOpenShortStepFlowBaseActivity.sendData.Thre = 320;
            }
                

            // The Result step is sent last, after Thre and ThreNum are set, so its request carries
            // them.
            if (!combineActivitys[(int)PixelOpenShortTestStep.Result].Start()) return false;

            // The outer activity takes the Result step's decoded reply as its own, and Start then
            // inspects its OperationStatus.
            ReceiveParameters = combineActivitys[(int)PixelOpenShortTestStep.Result].ReceiveParameters;

            return AssertCore(combineActivitys[(int)PixelOpenShortTestStep.Result].ReceiveParameters);
        }

        public override bool Start()
        {
            // The run number shown is the dispatcher's CurrentCount plus one.
            Singleton<LogEntry>.Instance.WriteScreenMessage($" [{Singleton<Dispatcher>.Instance.CurrentCount + 1}] Pixel Open Short Test Start...", LogLevel.Inforamtion);

            bool re = base.Start();

            // Clean is sent after base.Start returns, whether it passed or failed, and its own
            // result is ignored.
            combineActivitys[(int)PixelOpenShortTestStep.Clean].Start();

            if (!re) Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.OpenShort;
            // The "sensor not touched" note appears only when the reply arrived with status Ok but
            // the verdict was not Pass; other failures get the plain Fail line.
            if (null != ReceiveParameters && ReceiveParameters.OperationStatus == WinBioErrorCode.Ok)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage($"   [ {(re ? "Pass ]" : "Fail ] Note: Ensure sensor is not touched!")}", re ? LogLevel.Inforamtion : LogLevel.Error);
            }
            else
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage($"   [ {(re ? "Pass" : "Fail")} ]", re ? LogLevel.Inforamtion : LogLevel.Error);
            }
            
            Singleton<LogEntry>.Instance.WriteCustomMessage($"{(re ? "PASS" : "FAIL")}: Pixel Open Short test");
            
            return re;
        }

        private void InitCombineActivitys()
        {
            // The array is sized by the number of enum values, which assumes those values run from
            // 0 upward without gaps so each cast index stays in range.
            combineActivitys = new PixelOpenShortStepFlowBaseActivity[Enum.GetValues(typeof(PixelOpenShortTestStep)).Length];

            combineActivitys[(int)PixelOpenShortTestStep.AfterDACChange] = new AfterDACChangeActivity();
            combineActivitys[(int)PixelOpenShortTestStep.BackToOriginal] = new BackToOriginalActivity();
            combineActivitys[(int)PixelOpenShortTestStep.BeforeDACChange] = new BeforeDACChangeActivity();
            combineActivitys[(int)PixelOpenShortTestStep.Result] = new ResultActivity();
            combineActivitys[(int)PixelOpenShortTestStep.UpdateDAC] = new UpdateDACActivity();
            combineActivitys[(int)PixelOpenShortTestStep.Clean] = new CleanActivity();
        }

        /// <summary>
        /// Stores the reply and passes only when it is non-null, has status Ok and, as an
        /// MPTestPixelOpenShortReceiveData, carries a Result of Pass.
        /// </summary>
        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            ReceiveParameters = receiveParameters;
            if (null != receiveParameters)
            {
                var recvData = receiveParameters as MPTestPixelOpenShortReceiveData;
                Singleton<LogEntry>.Instance.WriteDebugLog($"Defect Pixel Count: {recvData.DefectPixelCount}");
            }

            return null != receiveParameters
                && receiveParameters.OperationStatus == WinBioErrorCode.Ok
                && ((MPTestPixelOpenShortReceiveData)receiveParameters).Result == TestResult.Pass;
        }

        /// <summary>
        /// Replies are decoded by the step activities and reach this class through the Result step,
        /// so decoding here is rejected.
        /// </summary>
        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            throw new NotSupportedException();
        }

        #region PixelOpenShortStepFlowBaseActivity

        /// <summary>
        /// Base of every step: it supplies the shared send data, decodes replies as
        /// MPTestPixelOpenShortReceiveData and passes on an Ok status alone; the subclasses differ
        /// only in the Step they set and in their Target.
        /// </summary>
        private abstract class PixelOpenShortStepFlowBaseActivity : Activity
        {
            #region Const

            private const ushort MILAN_DAC_CTL = 0x220;

            #endregion

            #region internal field

            /// <summary>
            /// One instance serves all steps and the outer activity; because it is static, settings
            /// also carry over across outer instances and runs.
            /// </summary>
            protected internal static MPTestPixelOpenShortSendData sendData;


            #endregion

            /// <summary>
            /// Starting values; Thre and ThreNum are overwritten later by StartCore and by
            /// SendParameters.
            /// </summary>
            static PixelOpenShortStepFlowBaseActivity()
            {
                PixelOpenShortStepFlowBaseActivity.sendData = new MPTestPixelOpenShortSendData
                {
                    ControlType = ControlType.PixelOpenShort,
                    Tcode_Reg = 0x5C,
                    DAC_Reg = MILAN_DAC_CTL,
                    AvgDiffUpLimit = 2100,
                    AvgDiffLowLimit = 1100,
                    Thre = 320,
                    ThreNum = 25
                };
            }

            public override string Name => nameof(PixelOpenShortStepFlowBaseActivity);

            public override ControlType ControlType => ControlType.PixelOpenShort;

            protected override SendData SendParameters
            {
                get
                {
                    // ThreNum is recomputed on every read from the current sensor type: 35 for the
                    // listed types, 30 for Sharp98S and 25 for any other.
                    if (Singleton<Fingerprint>.Instance.SensorType == SensorType.Sensor_None0 ||
                        Singleton<Fingerprint>.Instance.SensorType == SensorType.Sensor_None1 ||
                        Singleton<Fingerprint>.Instance.SensorType == SensorType.Sensor_None2 ||
                        Singleton<Fingerprint>.Instance.SensorType == SensorType.Sensor_None3 ||
                        Singleton<Fingerprint>.Instance.SensorType == SensorType.Sensor_Nile116N ||
                        Singleton<Fingerprint>.Instance.SensorType == SensorType.Sensor_Nile116P)
                    {
                        sendData.ThreNum = 35;
                    }
                    else if (Singleton<Fingerprint>.Instance.SensorType == SensorType.Sensor_Sharp98S)
                    {
                        sendData.ThreNum = 30;
                    }
                    else
                    {
                        sendData.ThreNum = 25;
                    }
                    return sendData;
                }
            }
            
            protected override bool AssertCore(ReceiveData receiveParameters)
            {
                // The pass/fail verdict comes from the Result reply checked by the outer
                // AssertCore; here only the status matters.
                return WinBioErrorCode.Ok == receiveParameters.OperationStatus;
            }

            protected override ReceiveData DecodingParameters(byte[] buffer)
            {
                return ExchangeBase.FromBytes<MPTestPixelOpenShortReceiveData>(buffer);
            }

            protected PixelOpenShortStepFlowBaseActivity()
            {
            }
        }

        #endregion

        #region CleanActivity

        /// <summary>
        /// Sent by the outer Start after every run, to the engine.
        /// </summary>
        private class CleanActivity : PixelOpenShortStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.Step = PixelOpenShortTestStep.Clean;

                return base.StartCore();
            }

            public override WinBioComponent Target => WinBioComponent.Engine;

            public override string Name => nameof(CleanActivity);
            
        }

        #endregion

        #region BeforeDACChangeActivity

        /// <summary>
        /// Has no Target override; the outer StartCore assigns Target before each of its two sends.
        /// </summary>
        private class BeforeDACChangeActivity : PixelOpenShortStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.Step = PixelOpenShortTestStep.BeforeDACChange;

                return base.StartCore();
            }

            public override string Name => nameof(BeforeDACChangeActivity);
        }

        #endregion

        #region AfterDACChangeActivity

        private class AfterDACChangeActivity : PixelOpenShortStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.Step = PixelOpenShortTestStep.AfterDACChange;

                return base.StartCore();
            }


            public override WinBioComponent Target => WinBioComponent.Engine;

            public override string Name => nameof(AfterDACChangeActivity);
        }

        #endregion

        #region ResultActivity

        private class ResultActivity : PixelOpenShortStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.Step = PixelOpenShortTestStep.Result;

                return base.StartCore();
            }
            public override WinBioComponent Target => WinBioComponent.Engine;

            public override string Name => nameof(ResultActivity);
        }

        #endregion

        #region BackToOriginalActivity

        /// <summary>
        /// Sent to the sensor, the same target as UpdateDACActivity.
        /// </summary>
        private class BackToOriginalActivity : PixelOpenShortStepFlowBaseActivity
        {
            protected override bool StartCore()
            {
                sendData.Step = PixelOpenShortTestStep.BackToOriginal;

                return base.StartCore();
            }

            public override WinBioComponent Target => WinBioComponent.Sensor;
            
            public override string Name => nameof(BackToOriginalActivity);
        }

        #endregion

        #region UpdateDACActivity

        /// <summary>
        /// Sent to the sensor between the two measurement steps.
        /// </summary>
        private class UpdateDACActivity : PixelOpenShortStepFlowBaseActivity
        {
            public override WinBioComponent Target => WinBioComponent.Sensor;

            protected override bool StartCore()
            {
                sendData.Step = PixelOpenShortTestStep.UpdateDAC;

                return base.StartCore();
            }

            public override string Name => nameof(UpdateDACActivity);
        }

        #endregion
    }
}
