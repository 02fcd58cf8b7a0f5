/*
 * Runs a sensor reset test on a background task bounded by a reset-specific timeout. It passes
 * only when the interrupt register value read back matches the one expected for the current sensor
 * type. The device timeout is swapped for the length of the run and then restored, and Cancel is
 * called on the device afterwards. Timeouts and failures are logged and set the Reset error flag.
 */
using System.Threading.Tasks;
using Torlanex.Warpper;
using WinBioNET.Enums;
using GalaSoft.MvvmLight.Messaging;

namespace Torlanex.TestCore.Activitys
{
    public sealed class ResetActivity : Activity
    {
        /// <summary>
        /// Built once; ResetValueOfIntReg is refreshed on every read of SendParameters, so
        /// AssertCore compares against the value last sent.
        /// </summary>
        private MPTestResetSendData sendParameters;
        public ResetActivity()
        {
            this.sendParameters = new MPTestResetSendData()
            {
                ControlType = this.ControlType,
                ResetTarget = 1
            };
        }

        public override string Name => nameof(ResetActivity).Replace("Activity", "");

        public override ControlType ControlType => ControlType.Reset;

        public override WinBioComponent Target => WinBioComponent.Sensor;

        protected override SendData SendParameters
        {
            get
            {
                // Looked up by the sensor type that SensorInfoActivity stored on the Fingerprint
                // singleton.
                this.sendParameters.ResetValueOfIntReg = Singleton<TestConfig>.Instance.ResetValueOfIntRegMap[Singleton<Fingerprint>.Instance.SensorType];
                return this.sendParameters;
            }
        }

        public override bool Start()
        {
            Singleton<LogEntry>.Instance.WriteScreenMessage($" [{Singleton<Dispatcher>.Instance.CurrentCount + 1}] Reset Test Start...", LogLevel.Inforamtion);

            bool re = false;
            // Saved so the device timeout can be restored right after the wait, whether or not the
            // task finished.
            System.TimeSpan timeout = Singleton<Fingerprint>.Instance.Timeout;
            Singleton<Fingerprint>.Instance.Timeout = System.TimeSpan.FromSeconds(TimeoutFunc(ControlType.Reset));

            var task = Task.Factory.StartNew(() =>
                {
                    re = base.Start();
                }
            );
            // Waits with the same timeout expressed in milliseconds; for example a TimeoutFunc
            // result of 5 gives 5000.
            task.IntervalWait(TimeoutFunc(ControlType.Reset) * 1000);
            Singleton<Fingerprint>.Instance.Timeout = timeout;
            // A task still running at this point counts as a timeout, and re is then still false
            // because the lambda has not assigned it.
            if (task.IsCompleted)
            {
                IsTimeout = false;
            }
            else
            {
                IsTimeout = true;
            }
            // A CaptureError reply is also treated as a timeout.
            if (ReceiveParameters?.OperationStatus == WinBioErrorCode.CaptureError)
            {
                IsTimeout = true;
            }
            // Called on every path, including after a run that completed.
            Singleton<Fingerprint>.Instance.Cancel();

            if (IsTimeout)
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage($"   [ Timeout ]", LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteCustomMessage($"Timeout: Reset test");
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Reset;
            }
            else
            {
                Singleton<LogEntry>.Instance.WriteScreenMessage($"   [ {(re ? "Pass" : "Fail")} ]", re ? LogLevel.Inforamtion : LogLevel.Error);
                Singleton<LogEntry>.Instance.WriteCustomMessage($"{(re ? "PASS" : "FAIL")}: Reset test");
            }
            // A timed-out run has re false, so the flag is set again here; OR-ing the same bit
            // leaves it unchanged.
            if (!re)
            {
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.Reset;
            }

            return re;
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            MPTestResetReceiveData recvSata = receiveParameters as MPTestResetReceiveData;
            if (recvSata == null || recvSata.OperationStatus != WinBioNET.Enums.WinBioErrorCode.Ok)
            {
                return false;
            }

            Singleton<LogEntry>.Instance.WriteDebugLog($"Interrupt Reg Value: {recvSata.ValueOfIntReg}");

            return this.sendParameters.ResetValueOfIntReg == recvSata.ValueOfIntReg;
        }


        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<MPTestResetReceiveData>(buffer);
        }
    }
}
