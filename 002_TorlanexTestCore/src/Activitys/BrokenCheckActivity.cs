/*
 * Runs the BrokenCheck control against the NORDALIA component. It sends a SendData that carries
 * only its control type and decodes the reply as BrokenCheckReceiveData.
 */
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public class BrokenCheckActivity : Activity
    {
        private SendData sendData;

        public BrokenCheckActivity()
        {
            // Built once per instance. ControlType is virtual, so the override below supplies
            // BrokenCheck here.
            sendData = new SendData() { ControlType = ControlType };
        }

        public override string Name
        {
            get { return "BrokenCheck"; }
        }

        public override ControlType ControlType
        {
            get { return TestCore.ControlType.BrokenCheck; }
        }

        public override WinBioComponent Target
        {
            get { return WinBioComponent.NORDALIA; }
        }

        protected override SendData SendParameters
        {
            get { return this.sendData; }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            var param = receiveParameters as BrokenCheckReceiveData;
            // The check passes only when the reply decodes to BrokenCheckReceiveData and reports
            // IsSuccess. A null or differently typed reply fails instead of throwing.
            return (param != null && param.IsSuccess);
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<BrokenCheckReceiveData>(buffer);
        }
    }
}
