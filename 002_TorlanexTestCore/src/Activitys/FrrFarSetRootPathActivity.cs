/*
 * Sends the configured FAR/FRR sample root path to the fingerprint component as a SetRootPath
 * control. It succeeds when the reply status is Ok.
 */
using Torlanex.Warpper;
using System;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    [Obsolete("Not Used")]
    public class FrrFarSetRootPathActivity : Activity
    {
        /// <summary>
        /// The path is read from TestConfig only once, here, so a later change to FarFrrSamplePath
        /// needs a new instance.
        /// </summary>
        public FrrFarSetRootPathActivity()
        {
            sendData = new FrrFarSetRootPathSendData()
            {
                ControlType = ControlType,
                RootPath = Singleton<TestConfig>.Instance.FarFrrSamplePath
            };
        }

        public override string Name
        {
            get { return "FrrFarSetRootPathActivity".Replace("Activity", ""); }
        }

        public override ControlType ControlType
        {
            get { return ControlType.SetRootPath; }
        }

        public override WinBioNET.Enums.WinBioComponent Target
        {
            get { return WinBioComponent.Fingerprint; }
        }

        private FrrFarSetRootPathSendData sendData;
        protected override SendData SendParameters
        {
            get { return sendData; }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            // A null reply counts as failure.
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.Ok;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ReceiveData>(buffer);
        }
    }
}
