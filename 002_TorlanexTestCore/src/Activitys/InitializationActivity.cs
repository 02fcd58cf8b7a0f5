/*
 * Sends the Initialization control and passes on an Ok reply status. The class is marked Obsolete.
 * It does not override Target, so the component it addresses comes from the base Activity.
 */
using Torlanex.TestCore.MsgPack;
using Torlanex.Warpper;
using System;
using WinBioNET.Enums;
using WinBioNET;


namespace Torlanex.TestCore.Activitys
{
    [Obsolete("Not Used")]
    public sealed class InitializationActivity : Activity
    {
        SendData sendParameters;

        public InitializationActivity()
        {
            this.sendParameters = new SendData() { ControlType = this.ControlType };
        }

        public override string Name
        {
            get { return "InitializationActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return TestCore.ControlType.Initialization; }
        }

        protected override Torlanex.TestCore.SendData SendParameters
        {
            get { return this.sendParameters; }
        }

        public override bool Start()
        {
            // The debug log records which component is being initialized before the request runs.
            Singleton<LogEntry>.Instance.WriteDebugLog($"Initialization for {Target}");
            return base.Start();
        }

        protected override bool AssertCore(TestCore.ReceiveData receiveParameters)
        {
            // The generic ReceiveData has no test verdict, so success means only a non-null reply
            // with an Ok transport status.
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.Ok;
        }

        protected override TestCore.ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ReceiveData>(buffer);
        }
    }
}
