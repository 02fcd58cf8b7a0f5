/*
 * Runs the GPIO test, in either a simple or a full mode chosen by IsSupportFullGPIOTest. The
 * simple mode sends a bare request and passes on an Ok status. The full mode sends a
 * MessagePack-encoded Begin action, suspends the PC, then sends an End action once the machine
 * resumes. In the full mode the pass/fail byte of the End reply decides the result. The endTest
 * field tells AssertCore which of those two replies it is judging.
 */
using Torlanex.TestCore.MsgPack;
using Torlanex.Warpper;
using System;
using System.Text;
using System.Windows.Forms;
using WinBioNET.Enums;
using WinBioNET;


namespace Torlanex.TestCore.Activitys
{
    public class GPIOActivity : Activity
    {
        /// <summary>
        /// This request carries a packed action payload and is used in the full mode.
        /// </summary>
        UserDefineSendData senddata;
        /// <summary>
        /// This is the bare request for firmware without the full GPIO test.
        /// </summary>
        SendData oldsenddata;
        public GPIOActivity()
        {
            this.senddata = new UserDefineSendData() { ControlType = this.ControlType };
            this.oldsenddata = new SendData() { ControlType = this.ControlType };
        }

        /// <summary>
        /// The action codes are packed as ints into the request's Data field.
        /// </summary>
        enum ActionType:int
        {
            Begin=0,
            End = 1
        }

        public override string Name
        {
            get { return "GPIOActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return TestCore.ControlType.GPIO; }
        }

        public override WinBioNET.Enums.WinBioComponent Target
        {
            get { return WinBioNET.Enums.WinBioComponent.Sensor; }
        }

        /// <summary>
        /// This is false during the Begin exchange and true for the End exchange, so only the final
        /// reply's result byte is checked.
        /// </summary>
        bool endTest;

        protected override Torlanex.TestCore.SendData SendParameters
        {
            get
            {
                if (Singleton<TestConfig>.Instance.DynamicParams.IsSupportFullGPIOTest)
                    return senddata;
                return this.oldsenddata;
            }
        }

        public override bool Start()
        {
            // With GPIO unsupported, Start returns false at once: nothing is logged and no error
            // flag is set.
            if (!Singleton<TestConfig>.Instance.IsSupportGPIO)
                return false;
            Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format(" [{0}] GPIO Test Start...", Singleton<Dispatcher>.Instance.CurrentCount + 1), LogLevel.Inforamtion);

            // This is reset on each run, so a Begin reply after an earlier full run is not judged
            // as an End reply.
            endTest = false;
            bool result = false;

            if (Singleton<TestConfig>.Instance.DynamicParams.IsSupportFullGPIOTest)
                result = FullGpioTest();
            else
                result = base.Start();


                Singleton<LogEntry>.Instance.WriteScreenMessage(string.Format("   [ {0} ]", result ? "Pass" : "Fail"), result ? LogLevel.Normal : LogLevel.Error);
            Singleton<LogEntry>.Instance.WriteCustomMessage(string.Format("{0}: GPIO test", result ? "PASS" : "FAIL"));
            if (!result)
                Singleton<Dispatcher>.Instance.ErrorFlag |= ErrorFlag.GPIO;
            return result;
        }

        protected override bool AssertCore(TestCore.ReceiveData receiveParameters)
        {

            // In full mode the End reply is judged by its first data byte, where 0 means pass.
            // Other replies, including the Begin reply, are judged only by their Ok status.
            if (Singleton<TestConfig>.Instance.DynamicParams.IsSupportFullGPIOTest&&endTest)
            {
                var data = receiveParameters as UserDefineReceiveData;
                if (data == null)
                    return false;

                if (data.Data == null)
                    return false;
                var testResult = data.Data[0];
                return testResult == 0;
            }
            else
            {
                if (receiveParameters == null)
                    return false;
                return receiveParameters.OperationStatus == WinBioErrorCode.Ok;
            }
        }

        protected override TestCore.ReceiveData DecodingParameters(byte[] buffer)
        {
            // The reply type follows the same mode switch as SendParameters, so request and reply
            // layouts stay paired.
            if(Singleton<TestConfig>.Instance.DynamicParams.IsSupportFullGPIOTest)
            {
                return ExchangeBase.FromBytes<UserDefineReceiveData>(buffer);
            }
            else
               return ExchangeBase.FromBytes<ReceiveData>(buffer);
           
        }

        bool FullGpioTest()
        {
            {
                var packer = new MsgPacker();
                packer.Pack((int)ActionType.Begin);
                senddata.Data = packer.GetBytes();
                // Length has to match the packed byte count, so it is set after every change to
                // Data.
                senddata.Length = (uint)senddata.Data.Length;
                packer.Dispose();
                // The suspend happens only after the Begin request is acknowledged; a failed Begin
                // ends the test without suspending.
                if (base.Start()) {
                    // Suspends the machine, with forced suspension and wake events left enabled.
                    // Execution continues here after resume, and the End request then collects the
                    // device's verdict on the GPIO activity during sleep.
                    Application.SetSuspendState(PowerState.Suspend, true, false);
                    endTest = true;
                    {
                        var packers = new MsgPacker();
                        packers.Pack((int)ActionType.End);
                        senddata.Data = packers.GetBytes();
                        senddata.Length = (uint)senddata.Data.Length;
                        packers.Dispose();
                        return base.Start();
                    }
                }
                else
                    return false;
            }
        }
    }
}
