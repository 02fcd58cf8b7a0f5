using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    /// <summary>
    /// Fetches the captured sample in FRR/FAR mode. The unit's reply is the MsgPack sample packet
    /// that Fingerprint.FetchSampleData unpacks, kept whole in Packet.
    /// </summary>
    public sealed class FetchSampleDataActivity : Activity
    {
        private readonly SendData sendData = new SendData { ControlType = ControlType.FetchSampleData };

        public override string Name => nameof(FetchSampleDataActivity).Replace("Activity", "");

        public override ControlType ControlType => ControlType.FetchSampleData;

        public byte[] Packet { get; private set; }

        protected override SendData SendParameters => this.sendData;

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            return receiveParameters.OperationStatus == WinBioErrorCode.Ok;
        }

        /// <summary>
        /// The packet has no reply header; a failed exchange is marked by the base afterwards.
        /// </summary>
        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            this.Packet = buffer;
            return new ReceiveData { ControlType = this.ControlType, OperationStatus = WinBioErrorCode.Ok };
        }
    }
}
