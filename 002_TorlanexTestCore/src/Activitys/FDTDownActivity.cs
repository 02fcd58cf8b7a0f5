/*
 * Sends the FDTDown control to the sensor and passes when the reply status is Ok. FlatEndActivity
 * also uses it as its WaitForFlat step, before the user is asked to touch the sensor.
 */
using Torlanex.TestCore.MsgPack;
using Torlanex.Warpper;
using System;
using System.Windows;
using WinBioNET.Enums;
using WinBioNET;

namespace Torlanex.TestCore.Activitys
{
    public sealed class FDTDownActivity : Activity
    {
        SendData sendData;
        public FDTDownActivity()
        {
            this.sendData = new SendData() { ControlType = this.ControlType };
        }

        public override string Name
        {
            get { return "FDTDownActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return TestCore.ControlType.FDTDown; }
        }

        public override WinBioNET.Enums.WinBioComponent Target
        {
            get { return WinBioNET.Enums.WinBioComponent.Sensor; }
        }

        protected override Torlanex.TestCore.SendData SendParameters
        {
            get { return this.sendData; }
        }

        protected override bool AssertCore(TestCore.ReceiveData receiveParameters)
        {
            // Only the transport status is checked, because the generic ReceiveData carries no
            // test verdict.
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.Ok;
        }

        protected override TestCore.ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ReceiveData>(buffer);
        }
    }
}
