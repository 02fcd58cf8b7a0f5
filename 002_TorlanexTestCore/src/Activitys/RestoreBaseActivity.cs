/*
 * Sends a RestoreBase request with no payload beyond its control type to the driver component and
 * passes only when a reply arrives with status S_OK.
 */
using System.Xml.Serialization;
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public class RestoreBaseActivity : Activity
    {
        private SendData sendData;

        public RestoreBaseActivity()
        {
            sendData = new SendData()
            {
                ControlType = ControlType
            };
        }

        public override string Name
        {
            get { return "RestoreBaseActivity"; }
        }

        public override ControlType ControlType
        {
            get
            {
                return ControlType.RestoreBase;
            }
        }

        protected override SendData SendParameters
        {
            get
            {
                return sendData;
            }
        }

        /// <summary>
        /// Targets the driver, where several activities in this folder target Coverage.
        /// </summary>
        public override WinBioComponent Target
        {
            get
            {
                return WinBioComponent.Driver;
            }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            // A missing reply counts as a failure instead of throwing.
            if (receiveParameters == null)
            {
                return false;
            }

            return receiveParameters.OperationStatus == WinBioErrorCode.S_OK;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ReceiveData>(buffer);
        }
    }
}
