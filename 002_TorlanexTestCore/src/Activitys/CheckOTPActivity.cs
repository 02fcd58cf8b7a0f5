/*
 * Runs the sensor's one-time-programmable memory check and reports it as pass or fail. Start logs
 * around the base request/response cycle and sets ErrorFlag.OTP on failure. DecodingParameters
 * turns the reply bytes into an MPTestCheckOTPReceiveData, choosing the layout by the
 * IsNewUnifiedCode setting. It publishes that object on the default Messenger before AssertCore
 * judges it. AssertCore passes only when the device reports both an Ok status and a Pass result.
 */
using Torlanex.TestCore.MsgPack;
using Torlanex.Warpper;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Windows;
using System.Windows.Forms;
using WinBioNET.Enums;
using WinBioNET;

namespace Torlanex.TestCore.Activitys
{
    public sealed class CheckOTPActivity : Activity
    {
        SendData sendData;
        public CheckOTPActivity()
        {
            // The request carries only the control type; it is built once and reused on every run.
            this.sendData = new SendData() { ControlType = this.ControlType };
        }

        public override string Name
        {
            // Yields "CheckOTP".
            get { return "CheckOTPActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return TestCore.ControlType.CheckOTP; }
        }

        public override WinBioNET.Enums.WinBioComponent Target
        {
            get { return WinBioNET.Enums.WinBioComponent.Sensor; }
        }

        protected override Torlanex.TestCore.SendData SendParameters
        {
            get { return this.sendData; }
        }

        public override bool Start()
        {
            // The index shown is one-based, so a dispatcher count of 0 prints "[1]".
            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(" [{0}] Check OTP Test Start...", Singleton<Dispatcher>.Instance.CurrentCount + 1), LogLevel.Inforamtion);

            var result = base.Start();
            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("   [ {0} ]", result ? "Pass" : "Fail"), result ? LogLevel.Normal : LogLevel.Error);
            Singleton<LogEntry>.Instance.WriteCustomMessage(string.Format("{0}: CheckOTP test", result ? "PASS" : "FAIL"));
            // A failure is OR-ed into the dispatcher's shared error flags, so earlier test
            // failures stay recorded.
            if (!result)
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.OTP;
            return result;
        }

        protected override bool AssertCore(TestCore.ReceiveData receiveParameters)
        {
            if (receiveParameters != null)
            {
                var data = receiveParameters as MPTestCheckOTPReceiveData;
                Singleton<LogEntry>.Instance.WriteDebugLog(data.ToString());
            }
            // Three conditions must all hold: a decoded reply exists, the transport status is Ok,
            // and the device's own verdict is Pass.
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.Ok && (receiveParameters as MPTestCheckOTPReceiveData).Result == TestResult.Pass;
        }

        protected override TestCore.ReceiveData DecodingParameters(byte[] buffer)
        {
            // The new unified firmware sends a fixed buffer with an explicit length field, so it
            // is reduced to the older shape before anything else sees it.
            if (Singleton<TestConfig>.Instance.DynamicParams.IsNewUnifiedCode)
            {
                var data = ExchangeBase.FromBytes<MPTestCheckOTPReceiveDataForNewCode>(buffer);
                // Sizes above 64 throw rather than being trimmed.
                if (data.OtpSize > 64)
                {
                    throw new NotSupportedException($"{data.OtpSize} otp size is invalid!");
                }
                // Only the first OtpSize bytes are kept; with OtpSize 16, OTP becomes bytes 0 to
                // 15 of the received array.
                MPTestCheckOTPReceiveData result = new MPTestCheckOTPReceiveData { ControlType = data.ControlType, OperationStatus = data.OperationStatus, Result = data.Result, OTP = data.OTP.SubArray(0, data.OtpSize) };
                // Other listeners receive the decoded OTP through this message, in the same form
                // on both firmware paths.
                Messenger.Default.Send(new ActivityReceiveMessage<MPTestCheckOTPReceiveData>(result));
                return result;
            }
            var resultOld = ExchangeBase.FromBytes<MPTestCheckOTPReceiveData>(buffer);
            Messenger.Default.Send(new ActivityReceiveMessage<MPTestCheckOTPReceiveData>(resultOld));
            return resultOld;
        }
    }
}
