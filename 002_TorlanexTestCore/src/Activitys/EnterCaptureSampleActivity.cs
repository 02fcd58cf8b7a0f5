/*
 * Sends a request to enter sample capture, or to leave it when IsLeaveCapture is set, and passes
 * when a reply arrives with status S_OK.
 */
using WinBioNET.Enums;

namespace Torlanex.TestCore.Activitys
{
    public class EnterCaptureSampleActivity : Activity
    {
        private EnterCaptureSampleSendData sendData;
        public EnterCaptureSampleActivity()
        {
            sendData = new EnterCaptureSampleSendData()
            {
                ControlType = ControlType
            };
        }

        public override string Name
        {
            get { return "EnterCaptureSample"; }
        }

        public override ControlType ControlType
        {
            get
            {
                return ControlType.EnterCaptureSample;
            }
        }

        protected override SendData SendParameters
        {
            get
            {
                // Refreshed on each read, so IsLeaveCapture set before Start takes effect: true
                // goes out as 1, false as 0.
                sendData.IsLeaveCapture = (ushort)(IsLeaveCapture ? 1 : 0);
                return sendData;
            }
        }

        protected override bool AssertCore(ReceiveData receiveParameters)
        {
            return receiveParameters != null && receiveParameters.OperationStatus == WinBioErrorCode.S_OK;
        }

        protected override ReceiveData DecodingParameters(byte[] buffer)
        {
            return ExchangeBase.FromBytes<ReceiveData>(buffer);
        }

        public bool IsLeaveCapture { get; set; }
    }
}
